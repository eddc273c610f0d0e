/*
 * Holds the original missions' numeric targets and per-id rules for day limits, ranking direction,
 * shared wins, bonus multipliers and the image bonus, all looked up by difficulty id. Several
 * constants feed MissionRuleOriginal.HasWon directly.
 */
namespace OpenAT.Sim.Missions
{
    /// <summary>
    /// The original missions' targets, day limits and bonus rules, by difficulty id.
    /// </summary>
    public static class MissionTargets
    {
        public const int TutorialOrders = 10;
        public const int Passengers = 2500;
        public const long Profit = 5000000L;
        public const int Flags = 10;
        public const int Image = 750;
        public const int Freight = 1000;
        public const int Days = 21;
        public const int MilesDays = 30;
        public const int Service = 150;
        public const int ValueDays = 21;
        public const int Shares = 220;
        public const int OrderFlights = 200;
        public const long AtfsMoney = 15000000L;
        public const int AtfsCondition = 90;
        public const int AtfsPassengersAvg = 500;
        public const int AtfsDaysWithoutSabotage = 15;
        public const int AtfsPlaneSize = 600;
        public const int AtfsSharePrice = 200;
        public const int AtfsOwnSharePercent = 20;
        public const int AtfsFuelUse = 500;
        public const int Atfs9Days = 45;
        public const int Atfs10Days = 60;

        /// <summary>The mission's day limit, 0 for none.</summary>
        public static int DayLimit(int d)
        {
            // Only ids 13, 14, 16, 49 and 50 have a limit; every other id returns 0.
            switch (d)
            {
                case 13: return Days;
                case 14: return MilesDays;
                case 16: return ValueDays;
                case 49: return Atfs9Days;
                case 50: return Atfs10Days;
                default: return 0;
            }
        }

        /// <summary>
        /// Only id 11 ranks lower ratings above higher ones.
        /// </summary>
        public static bool LowerIsBetter(int d) => d == 11;

        /// <summary>
        /// For these four ids more than one player can win.
        /// </summary>
        public static bool AnyoneWins(int d) => d == 42 || d == 43 || d == 44 || d == 48;

        public static int BonusMultiplier(int d)
        {
            // The three id sets do not overlap, so each id gets exactly 1, 2, 4 or 8; for example,
            // id 14 gives 4 and any unlisted id gives 1.
            int m = 1;
            if (d == 2 || d == 3 || d == 4 || d == 11 || d == 12 || d == 13) m *= 2;
            if (d == 5 || d == 14 || d == 17) m *= 4;
            if (d == -1 || d == 15 || d == 16 || d == 18 || d == 19 || d == 20) m *= 8;
            return m;
        }

        /// <summary>
        /// Only id 16 grants the image bonus.
        /// </summary>
        public static bool ImageBonus(int d) => d == 16;
    }
}
