using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Stats;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Finance
{
    /// <summary>One row of a statistics group: a heading, a money or value row, a sum
    /// row, the share value row, or a blank.</summary>
    public readonly struct StatRow
    {
        public readonly int TextId;             // catalogue key
        public readonly StatRowKind Kind;
        public readonly int Stat;               // statistic index, -1 if none

        public StatRow(int text, StatRowKind kind, int stat = -1) { TextId = text; Kind = kind; Stat = stat; }

        /// <summary>
        /// Series rows have a statistic index and can be drawn as a graph line.
        /// </summary>
        public bool IsSeries => Kind == StatRowKind.Value || Kind == StatRowKind.Currency || Kind == StatRowKind.SinglePercent || Kind == StatRowKind.Percent;

        /// <summary>Every series row has a checkbox.</summary>
        public bool IsTickable => IsSeries;
    }

    /// <summary>Statistics: three row groups over the players' statistic series. Rows
    /// tick individually; headings toggle the rows below them.</summary>
    public static class StatisticsScreen
    {
        /// <summary>
        /// Tick arrays are this long, so no group may exceed 16 rows.
        /// </summary>
        public const int MaxRows = 16;

        /// <summary>The selectable day counts; up/down stepping walks this list.</summary>
        public static readonly int[] Periods = { 7, 14, 21, 30, 90, 180, 270, 360 };

        /// <summary>The three row groups.</summary>
        public static readonly StatRow[][] Groups =
        {
            new[]
            {
                H(8002), C(8003, 30), C(8004, 31), C(8006, 33), new StatRow(8014, StatRowKind.SumCurrency), B,
                H(8007), C(8008, 34), C(8009, 22), C(8010, 35), C(8011, 19), C(8012, 36), C(8006, 38), new StatRow(8014, StatRowKind.SumCurrency), B,
                new StatRow(8015, StatRowKind.SumDiff),
            },
            new[]
            {
                H(8100), V(8101, 25), C(8102, 5), V(8103, 26), V(8104, 27), V(8105, 28), V(8106, 29), new StatRow(8107, StatRowKind.ShareValue), B,
                H(8110), C(8114, 0), C(8116, 1), C(8115, 10), new StatRow(8113, StatRowKind.SinglePercent, 23),
            },
            new[]
            {
                H(8200), V(8201, 2), V(8202, 21), V(8221, 20), V(8203, 6), V(8204, 7), V(8205, 8), V(8206, 14), V(8207, 15), V(8208, 16), B,
                H(8210), V(8211, 3), new StatRow(8212, StatRowKind.Percent, 11), V(8111, 17), new StatRow(8112, StatRowKind.Percent, 13),
            },
        };

        private static StatRow H(int t) => new StatRow(t, StatRowKind.Heading);
        private static StatRow C(int t, int s) => new StatRow(t, StatRowKind.Currency, s);
        private static StatRow V(int t, int s) => new StatRow(t, StatRowKind.Value, s);
        private static readonly StatRow B = new StatRow(0, StatRowKind.Blank);

        /// <summary>One point of one row in one player's series; <paramref name="index"/> counts
        /// backwards from today (0 is today/this month). Percent is the row's own value
        /// over the row above's.</summary>
        public static long Sample(Player p, StatRow[] rows, int row, int index, bool monthly)
        {
            var r = rows[row];
            long raw = Raw(p, r.Stat, index, monthly);
            if (r.Kind != StatRowKind.Percent) { return raw; }
            // Percent rows divide by the row directly above; a zero or missing basis gives 0.
            // Example: 30 over 120 gives 25.
            long basis = row > 0 && rows[row - 1].Stat >= 0 ? Raw(p, rows[row - 1].Stat, index, monthly) : 0;
            return basis != 0 ? raw * 100L / basis : 0;
        }

        private static long Raw(Player p, int stat, int index, bool monthly)
        {
            var series = p.Statistics[stat];
            if (monthly)
            {
                // Out-of-range indices read as 0 instead of throwing.
                return index >= 0 && index < series.Months.Length ? series.Months[index] : 0;
            }
            return index >= 0 && index < series.Days.Length ? series.Days[index] : 0;
        }

        /// <summary>Today's value of every row of a group: ticked rows fold into running
        /// sums, sum rows emit them and reset. Headings and blanks stay null.</summary>
        public static long?[] TableValues(World w, Player p, int group, bool[] ticked)
        {
            var rows = Groups[group];
            var result = new long?[rows.Length];
            long sum = 0, diff = 0;
            for (int r = 0; r < rows.Length; r++)
            {
                switch (rows[r].Kind)
                {
                    case StatRowKind.Blank: continue;
                    case StatRowKind.Heading: continue;
                    // Sum rows pass their total into the running difference, so the SumDiff row
                    // reports all sums since the last reset.
                    case StatRowKind.SumCurrency: result[r] = sum; diff += sum; sum = 0; continue;
                    case StatRowKind.SumDiff: result[r] = diff; diff = 0; continue;
                    case StatRowKind.ShareValue:
                        long share = 0;
                        // Share value depends on row positions: row 2 must be ticked, and rows 3
                        // to 6 stand for players 0 to 3, multiplied by that player's statistic 5
                        // today.
                        if (ticked[2])
                        {
                            for (int player = 3; player <= 6; player++)
                            {
                                if (ticked[player]) { share += p.Statistics.Today(rows[player].Stat) * w.Players[player - 3].Statistics.Today(StatId.SharePrice); }
                            }
                        }
                        result[r] = share; continue;
                }

                result[r] = Sample(p, rows, r, 0, false);
                if (ticked[r]) { sum += result[r].Value; }
            }
            return result;
        }

        public static int StepPeriod(int days, int dir)
        {
            // An unknown day count is treated as the first period before stepping; the result
            // clamps at both ends.
            int index = System.Array.IndexOf(Periods, days);
            if (index < 0) { index = 0; }
            return Periods[System.Math.Max(0, System.Math.Min(Periods.Length - 1, index + dir))];
        }
    }

    /// <summary>The statistics screen's view state: ticked rows, the period, the active
    /// group, the graph-down flag and the player-selection bitmask.</summary>
    public sealed class StatisticsScreenState
    {
        public const string Key = "finance.statisticsScreen";

        /// <summary>Per group, per row, ticked; every row starts ticked.</summary>
        public readonly bool[][] Ticked = { NewTicks(), NewTicks(), NewTicks() };

        private static bool[] NewTicks()
        {
            var a = new bool[StatisticsScreen.MaxRows];
            for (int i = 0; i < a.Length; i++) { a[i] = true; }
            return a;
        }

        /// <summary>Bitmask of the players shown.</summary>
        public int PlayerMask = 15;
        /// <summary>Period length in days.</summary>
        public int Days = 7;
        /// <summary>The active row group, 0..2.</summary>
        public int Group;
        public bool GraphDown;

        /// <summary>Lazily creates and caches this player's state in its extensions.</summary>
        public static StatisticsScreenState Of(Player p)
        {
            // A stored value of another type is replaced by a fresh state.
            if (p.Extensions.TryGetValue(Key, out var fx) && fx is StatisticsScreenState st)
            {
                return st;
            }

            st = new StatisticsScreenState();
            p.Extensions[Key] = st;
            return st;
        }

        /// <summary>Heading click: the tickable rows below it invert; row click: solo
        /// clears the heading's rows and ticks the clicked one, otherwise the row toggles.</summary>
        public void Click(int row, bool solo)
        {
            var g = StatisticsScreen.Groups[Group];
            var ticked = Ticked[Group];
            if (row < 0 || row >= g.Length) { return; }
            int first = row, end = row;
            // Walks up to the nearest heading above, or to row 0 if none, then finds the next
            // heading to bound the section.
            for (; first > 0 && g[first].Kind != StatRowKind.Heading; first--) { }
            end = first + 1;
            for (; end < g.Length && g[end].Kind != StatRowKind.Heading; end++) { }
            if (g[row].Kind == StatRowKind.Heading)
            {
                for (int i = row + 1; i < end; i++) { if (g[i].IsTickable) { ticked[i] = !ticked[i]; } }
                return;
            }
            if (!g[row].IsTickable) { return; }
            if (solo)
            {
                for (int i = first; i < end; i++) { if (g[i].IsTickable) { ticked[i] = false; } }
                ticked[row] = true;
                return;
            }
            ticked[row] = !ticked[row];
        }
    }
}
