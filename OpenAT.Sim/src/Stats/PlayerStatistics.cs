namespace OpenAT.Sim.Stats
{
    /// <summary>
    /// A player's bookkeeping for the charts and the debrief. New-day code
    /// fills day 0; <see cref="Roll"/> turns the days over.
    /// </summary>
    public sealed class PlayerStatistics
    {
        /// <summary>
        /// One series per StatId index, created in the constructor and never replaced.
        /// </summary>
        public readonly StatSeries[] Series = new StatSeries[StatId.Count];

        public PlayerStatistics()
        {
            for (int i = 0; i < Series.Length; i++) Series[i] = new StatSeries();
        }

        public StatSeries this[int id] => Series[id];

        /// <summary>Credits today's slot and the accumulator's total.</summary>
        public void Add(int id, long value) => Series[id].Add(value);

        /// <summary>Writes an intensive value; the accumulator's total untouched.</summary>
        public void Set(int id, long value) => Series[id].Set(value);

        public long Today(int id) => Series[id].Days[0];
        public long PastDay(int id, int day) => Series[id].Days[day];
        public long Total(int id) => Series[id].Total;

        public void Clear()
        {
            foreach (var s in Series) s.Clear();
        }

        /// <summary>
        /// Turns the days over: on a date divisible by 30 every subject first
        /// closes a month's bucket; then each subject's days move back one
        /// place, additive ones starting today at zero when asked.
        /// </summary>
        public void Roll(int date, bool clearAdditive = false)
        {
            // Date 0 counts as divisible, so a roll on date 0 also closes a month.
            if (date % 30 == 0)
                for (int id = 0; id < Series.Length; id++)
                    Series[id].NewMonth(StatId.MonthIsSumOfDays(id), date);
            // The days roll after the month closes so the month still sees today's values in slot
            // 0.
            for (int id = 0; id < Series.Length; id++)
                Series[id].NewDay(clearAdditive && StatId.IsAdditive(id));
        }
    }
}
