/*
 * Bit-flag helpers for a player's bought security options and for the parts of the space missions,
 * plus the per-world container for item, sympathy and sabotage state. SecurityBits gives each row
 * of the security menu its own bit, except the gate row, which steps through three levels held in
 * bits 8, 10 and 11; SabotageEngine reads these bits to block pranks. SpaceParts maps menu ids to
 * part bits and gives prerequisites, stage availability and prices for the rocket mission
 * (difficulty 5) and the station mission (difficulty 20). WorldItems holds daily item
 * availability, the sympathy matrix, the day's sabotage acts with their report, and the date of
 * the last morning prank run.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Items
{
    public static class SecurityBits
    {
        /// <summary>
        /// Rows counts menu rows 0 to 8; bits 10 and 11 can only be reached through the gate row,
        /// and GateMask covers all three gate bits.
        /// </summary>
        public const int Office = 0, Laptop = 1, Personnel = 2, Bank = 3, RouteBoard = 4,
                         Administration = 5, PlaneInterior = 6, PlaneExterior = 7, Gate = 8,
                         GateLevel2 = 10, GateLevel3 = 11, Rows = 9, GateMask = (1 << 8) | (1 << GateLevel2) | (1 << GateLevel3);

        /// <summary>
        /// A negative bit gives false, which is how pranks without a blocking bit are never
        /// blocked.
        /// </summary>
        public static bool Has(int flags, int bit) => bit >= 0 && (flags & (1 << bit)) != 0;

        /// <summary>
        /// The highest gate bit that is set decides the level.
        /// </summary>
        public static int GateLevel(int flags) =>
            Has(flags, GateLevel3) ? 3 : Has(flags, GateLevel2) ? 2 : Has(flags, Gate) ? 1 : 0;

        /// <summary>Security levels after selecting row <paramref name="row"/> in SecurityMenu.</summary>
        public static int Toggle(int flags, int row, bool ownsLaptop)
        {
            if (row < 0 || row >= Rows) return flags;
            // The laptop row has no effect for a player without a laptop.
            if (row == Laptop && !ownsLaptop) return flags;
            // Every row except the gate row flips its own bit.
            if (row != Gate) return flags ^ (1 << row);
            // The gate row cycles 0→1→2→3→0: each step adds the next bit and keeps the lower ones,
            // and level 3 clears all three. Flags with only bit 8 gain bit 10 and reach level 2.
            if (Has(flags, GateLevel3)) return flags & ~GateMask;
            if (Has(flags, GateLevel2)) return (flags | (1 << GateLevel3));
            if (Has(flags, Gate)) return (flags | (1 << GateLevel2));
            return flags | (1 << Gate);
        }
    }

    public static class SpaceParts
    {
        public const int Parts = 10;
        /// <summary>
        /// 0x3FF sets exactly the ten part bits.
        /// </summary>
        public const int AllMask = 0x3FF;
        public const int Base = 0, Tower = 1, Arm = 2, Airframe = 3, Wings = 4, Capsule = 5,
                         Boosters = 6, MainEngine = 7, Tail = 8, Cockpit = 9;
        public const int RocketStage1 = (1 << Base) | (1 << Tower) | (1 << Arm);
        /// <summary>
        /// Station stage 1 uses the same three bits as rocket stage 1.
        /// </summary>
        public const int StationStage1 = (1 << Base) | (1 << Tower) | (1 << Arm);
        public const int StationStage2 = (1 << Airframe) | (1 << Wings) | (1 << Capsule) | (1 << Boosters) | (1 << MainEngine);
        public const int StationStage3 = (1 << Tail) | (1 << Cockpit);
        public const int StationMission = 20;

        /// <summary>
        /// Ids 5000–5002 map to bits 0–2, and ids 5100–5106 map to bits 3,4,5,8,6,7,9; any other id
        /// gives -1.
        /// </summary>
        public static int RocketBitOfMenu(int menuId)
        {
            switch (menuId)
            {
                case 5000: return 0;
                case 5001: return 1;
                case 5002: return 2;
                case 5100: return 3;
                case 5101: return 4;
                case 5102: return 5;
                case 5103: return 8;
                case 5104: return 6;
                case 5105: return 7;
                case 5106: return 9;
                default: return -1;
            }
        }

        /// <summary>
        /// Returns a mask of required bits: bit 1 needs bit 0, bit 2 needs bit 1, bit 3 needs bits
        /// 0–2 (7), bit 6 needs bits 0–4 (31), and the remaining bits need bits 0–3 (15).
        /// </summary>
        public static int RocketPrerequisites(int bit)
        {
            switch (bit)
            {
                case 0: return 0;
                case 1: return 1;
                case 2: return 2;
                case 3: return 7;
                case 6: return 31;
                default: return 15;
            }
        }

        public static int RocketPrerequisiteText(int bit, int flags)
        {
            // Bit 3 returns 0, and bits not listed return one of two ids depending on whether the
            // airframe bit is set.
            if (bit == 1) return 5096;
            if (bit == 2) return 5097;
            if (bit == 3) return 0;
            return (flags & (1 << Airframe)) == 0 ? 5196 : 5197;
        }

        /// <summary>
        /// Bits 0–2 are stage 1, bits 3–7 stage 2, and bits 8–9 stage 3.
        /// </summary>
        public static int StationStage(int bit) => bit < 3 ? 1 : bit < 8 ? 2 : 3;

        /// <summary>
        /// Parts are offered stage by stage, and only the stage is checked, not whether this bit is
        /// already set: stage 2 parts only after stage 1 is complete and while stage 2 is not,
        /// stage 3 parts only after both.
        /// </summary>
        public static bool StationOffered(int bit, int flags)
        {
            int stage = StationStage(bit);
            bool stage1Done = (flags & StationStage1) == StationStage1;
            if (stage == 1) return !stage1Done;
            bool stage2Done = (flags & StationStage2) == StationStage2;
            if (stage == 2) return stage1Done && !stage2Done;
            return stage1Done && stage2Done;
        }

        public static bool IsRocketMission(int difficulty) => difficulty == 5;

        public static bool IsStationMission(int difficulty) => difficulty == StationMission;

        public static bool HasNasa(int difficulty) => IsRocketMission(difficulty) || IsStationMission(difficulty);

        public static long Price(int difficulty, int bit)
        {
            // Bits outside 0–9 cost 0.
            if (bit < 0 || bit >= Parts) return 0;
            return IsRocketMission(difficulty) ? RocketPriceByBit[bit] : StationPriceByBit[bit];
        }

        public static long RobotPrice(int difficulty, int bit, bool menuTableByBit = false)
        {
            if (bit < 0 || bit >= Parts) return 0;
            if (!IsRocketMission(difficulty)) return StationPriceByBit[bit];
            // With menuTableByBit, the bit is used as a position in the menu-order table. Bit 6
            // then costs 20,000,000 instead of 25,000,000.
            return menuTableByBit ? RocketPriceTable[bit] : RocketPriceByBit[bit];
        }

        /// <summary>
        /// Indexed by part bit; bit 8 (Tail) is 20,000,000, which the menu-order table lists at
        /// position 6.
        /// </summary>
        public static readonly long[] RocketPriceByBit =
            { 200000, 400000, 600000, 5000000, 8000000, 10000000, 25000000, 50000000, 20000000, 85000000 };
        /// <summary>Menu order used by the NASA listbox (bits 0,1,2,3,4,5,8,6,7,9).</summary>
        public static readonly long[] RocketPriceTable =
            { 200000, 400000, 600000, 5000000, 8000000, 10000000, 20000000, 25000000, 50000000, 85000000 };
        /// <summary>
        /// Station prices indexed by part bit, used for every mission other than the rocket.
        /// </summary>
        public static readonly long[] StationPriceByBit =
            { 1000000, 2000000, 3000000, 2000000, 10000000, 20000000, 35000000, 50000000, 35000000, 80000000 };
        /// <summary>Lowest bit not yet set.</summary>
        public static int LowestMissing(int flags)
        {
            // Returns -1 once all ten parts are set.
            for (int b = 0; b < Parts; b++) if ((flags & (1 << b)) == 0) return b;
            return -1;
        }

        public static int Count(int flags)
        {
            int n = 0;
            // Only the ten part bits are counted; higher bits are ignored.
            for (int b = 0; b < Parts; b++) if ((flags & (1 << b)) != 0) n++;
            return n;
        }
    }

    /// <summary>Mutable hall/inventory/sabotage state tied to a World generation.</summary>
    public sealed class WorldItems
    {
        public readonly ItemCatalog Catalog = new ItemCatalog();
        /// <summary>
        /// These daily items start available and are made available again by RestoreDailyItems.
        /// </summary>
        public bool Glove = true, PaperClip = true, GlowingCoal = true,
                    Perfume = true, Pliers = true, Postcard = true;
        public int GlueState;
        /// <summary>
        /// -1 means no player holds this.
        /// </summary>
        public int LaptopSoldTo = -1;
        public int Slimed = -1;
        public int SecurityOutageDays;
        public void RestoreDailyItems()
        {
            Glove = PaperClip = GlowingCoal = Perfume = Pliers = Postcard = true;
            GlueState = 0;
        }

        public bool OfficePowerCutToday;

        /// <summary>
        /// A square matrix indexed by player index, one row and column per player slot.
        /// </summary>
        public readonly int[,] Sympathy = new int[Player.Count, Player.Count];

        /// <summary>
        /// ExecuteMorningPranks empties this list on each new date, and every executed prank
        /// appends to it.
        /// </summary>
        public readonly System.Collections.Generic.List<SabotageAct> Acts = new System.Collections.Generic.List<SabotageAct>();
        public SabotageReport Report = new SabotageReport();

        /// <summary>Date on which the morning pranks were last executed.</summary>
        public int MorningExecutedDate = -1;
    }
}
