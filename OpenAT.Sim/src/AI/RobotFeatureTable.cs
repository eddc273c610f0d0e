/*
 * Holds on/off robot capabilities for each feature and parameter level in one flat bool array,
 * where each feature owns a run of 27 cells. FromRows turns text rows of X and - into a new table
 * through Set, and CreateOriginal does this with the built-in rows. LevelOf maps a difficulty or
 * mission number to a level index. Has feeds a world's difficulty through LevelOf into Get, so the
 * world picks the column. A level outside 0..26, including the -1 that LevelOf returns for numbers
 * it does not recognise, reads as off.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.AI
{
    /// <summary>The robot's per-level capability parameters, as data loaded from the original file format.</summary>
    public sealed class RobotFeatureTable : IRobotFeatures, IRule
    {
        /// <summary>
        /// Every parsed row must reduce to exactly this many cells, and the same count is the
        /// stride between features in _on.
        /// </summary>
        public const int Levels = 27; // base difficulties 0..5, no-mission 6, add-ons 7..16, ATFS 17..26

        /// <summary>Builds the table from the original per-level rows.</summary>
        public static RobotFeatureTable CreateOriginal() =>
            FromRows(OriginalRows);

        /// <summary>Builds the table from one row per feature: 27 level cells, X for on and - for off, with | separators ignored. A feature without a row stays off on every level.</summary>
        public static RobotFeatureTable FromRows(IReadOnlyDictionary<RobotFeature, string> rows)
        {
            // A new table starts with every cell off, so any feature missing from rows stays off
            // on all levels.
            var table = new RobotFeatureTable();
            foreach (var row in rows)
            {
                // The pipes only group the columns visually. "-XXXXX|X|XXXXXXXXXX|-XXXXXXXXX"
                // becomes 6 + 1 + 10 + 10 = 27 characters.
                string cells = row.Value.Replace("|", "");
                // A row of the wrong length aborts the whole build with an exception, so no partly
                // filled table is returned.
                if (cells.Length != Levels)
                    throw new ArgumentException($"Feature row {row.Key} needs {Levels} cells");
                // Only an uppercase 'X' turns a cell on, and any other character counts as off.
                // For the Sabotage row, level 0 is '-' and so off, while level 6 is 'X' and so on.
                for (int level = 0; level < Levels; level++)
                    table.Set(row.Key, level, cells[level] == 'X');
            }
            return table;
        }

        /// <summary>The parameter level of a mission number (base difficulties as they are, no mission = 6, add-on k = 6+k, ATFS n = 16+n).</summary>
        public static int LevelOf(int difficulty)
        {
            // -1 is the no-mission case and gets its own column between the base and add-on
            // levels.
            if (difficulty == -1) return 6;
            if (Mission.IsBase(difficulty)) return difficulty;
            // Add-on numbers are counted from 11, so mission 13 maps to 7 + 2 = 9.
            if (Mission.IsAddOn(difficulty)) return 7 + (difficulty - 11);
            // ATFS numbers are counted from 41, so mission 45 maps to 17 + 4 = 21.
            if (Mission.IsAtfs(difficulty)) return 17 + (difficulty - 41);
            // An unrecognised number yields -1, which Get answers as off rather than failing.
            return -1;
        }

        public bool Get(RobotFeature f, int level)
        {
            // The range test runs first, so a bad level returns false instead of reading another
            // feature's cells or throwing. The cell index is feature × 27 + level; for example,
            // feature 2 at level 5 reads cell 59.
            return level >= 0 && level < Levels && _on[(int)f * Levels + level];
        }

        public void Set(RobotFeature f, int level, bool on)
        {
            // Unlike Get, writing to an out-of-range level throws, because the cell would fall in
            // the neighbouring feature's run.
            if (level < 0 || level >= Levels)
                throw new ArgumentOutOfRangeException(nameof(level));
            _on[(int)f * Levels + level] = on;
        }

        /// <summary>
        /// This is the IRobotFeatures entry point used by the planners: it looks up the world's
        /// current difficulty through its level.
        /// </summary>
        public bool Has(World w, RobotFeature f) => Get(f, LevelOf(w.Difficulty));

        /// <summary>
        /// There is one cell per feature and level. A feature's enum value is used directly as its
        /// row number, so values must run from 0 to FeatureCount - 1.
        /// </summary>
        private readonly bool[] _on = new bool[FeatureCount * Levels];

        /// <summary>The original rows, 27 levels each: 6 base difficulties, no-mission, 10 add-ons and 10 ATFS missions.</summary>
        public static readonly IReadOnlyDictionary<RobotFeature, string> OriginalRows = new Dictionary<RobotFeature, string>
        {
            [RobotFeature.Sabotage]             = "-XXXXX|X|XXXXXXXXXX|-XXXXXXXXX",
            [RobotFeature.Freight]              = "------|X|-XXXXXXXXX|XXXXXXXXXX",
            [RobotFeature.Advertising]          = "---XXX|X|XXXXXXXXXX|-XX-X-XXXX",
            [RobotFeature.LateBoard]            = "----XX|X|----------|----------",
            [RobotFeature.Nasa]                 = "-----X|-|---------X|----------",
            [RobotFeature.NeverGiveRouteUp]     = "----X-|-|----------|----------",
            [RobotFeature.Routes]               = "------|-|----------|----------",
            [RobotFeature.SuggestRoutes]        = "---X--|-|----------|----------",
            [RobotFeature.ForceRoutes]          = "------|-|-----X----|----------",
            [RobotFeature.HardAdvertising]      = "----XX|-|------XXXX|----------",
            [RobotFeature.SellShares]           = "XXXX--|-|XXX-------|X---------",
            [RobotFeature.BuyOwnShares]         = "----XX|-|-------XXX|----------",
            [RobotFeature.RebuyShares]          = "-----X|-|--------XX|----------",
            [RobotFeature.TutorialLimit]        = "X-----|-|----------|----------",
            [RobotFeature.RouteMission]         = "---X--|-|----------|----------",
            [RobotFeature.MuchAdvertising]      = "----X-|-|----------|----------",
            [RobotFeature.BonusX2]              = "--XXX-|-|XXX-------|----------",
            [RobotFeature.BonusX4]              = "-----X|-|---X--X---|----------",
            [RobotFeature.BonusX8]              = "------|X|----XX-XXX|----------",
            [RobotFeature.RouteBox]             = "-XXXXX|X|XXXXXXXXXX|XXX-X-XXXX",
            [RobotFeature.Abroad]               = "--XXXX|X|XXXXXXXXXX|XXXXXXXXXX",
            [RobotFeature.MuchSabotage]         = "---XXX|X|XXXXXXXXXX|XXXXXXXXXX",
            [RobotFeature.PaybackCredit]        = "------|-|X---------|----------",
            [RobotFeature.MuchFreight]          = "------|-|-X--------|----------",
            [RobotFeature.FreeFreight]          = "------|-|--X-------|----------",
            [RobotFeature.RunFreight]           = "------|-|--X-------|----------",
            [RobotFeature.Luxury]               = "------|-|----X-----|-X--------",
            [RobotFeature.TravelHolding]        = "XXXXXX|X|XXXXX-XXXX|XXXXXXXXXX",
            [RobotFeature.ImageBonus]           = "------|-|-----X----|----------",
            [RobotFeature.GoodPlanes]           = "------|-|-----X----|-X--------",
            [RobotFeature.RepairPlanes]         = "------|-|------X---|----------",
            [RobotFeature.HighSharePrice]       = "------|-|-------X--|XXXXXXXXXX",
            [RobotFeature.WorkQuick]            = "------|-|---XXXXXXX|XXXXXXXXXX",
            [RobotFeature.HoardMoney]           = "------|-|----------|X---------",
            [RobotFeature.EmitMuchShares]       = "------|-|----------|X---X--X--",
            [RobotFeature.WorkVeryQuick]        = "------|-|----------|-----XXXXX",
            [RobotFeature.AllRun]               = "------|-|----------|---------X",
            [RobotFeature.DontBuyAnyShares]     = "------|-|----------|X---------",
            [RobotFeature.MaxCredit]            = "------|-|----------|XXX-----XX",
            [RobotFeature.Max4Planes]           = "------|-|----------|--X-X--X--",
            [RobotFeature.Max5Planes]           = "------|-|----------|---X-X----",
            [RobotFeature.Max10Planes]          = "------|-|----------|-X--------",
            [RobotFeature.NoChitChat]           = "------|-|----------|--X----XXX",
            [RobotFeature.OftenMechanic]        = "------|-|----------|-X--X--XXX",
            [RobotFeature.ShortFlights]         = "------|-|----------|--X-------",
            [RobotFeature.ExtremeSabotage]      = "------|-|----------|---X-X----",
            [RobotFeature.SecurityOffice]       = "------|X|----------|---X-X-X-X",
            [RobotFeature.Broker]               = "XXXXXX|X|XXXXXXXXXX|XXX-X-XXXX",
            [RobotFeature.PetrolAir]            = "XXXXXX|X|XXXXXXXXXX|XXXXX-XX--",
            [RobotFeature.Max20Percent]         = "XXXXXX|X|XXXXXXXXXX|XXXXX-XXXX",
            [RobotFeature.Tanks]                = "------|-|----------|--------XX",
            [RobotFeature.Designer]             = "------|X|----------|---XX-XX--",
            [RobotFeature.DesignerBuy]          = "------|-|----------|----X--X--",
        };

        /// <summary>
        /// This counts the members of RobotFeature once for the type, and that count sizes the
        /// array of every table.
        /// </summary>
        private static readonly int FeatureCount = Enum.GetValues(typeof(RobotFeature)).Length;
    }
}
