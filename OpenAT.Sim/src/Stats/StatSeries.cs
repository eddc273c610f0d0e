namespace OpenAT.Sim.Stats
{
    /// <summary>
    /// One accumulator's chart state: 31 day slots (slot 0 is today),
    /// 12 month slots and a lifetime total.
    /// </summary>
    public sealed class StatSeries
    {
        /// <summary>
        /// Slot 0 is today and slot 30 the oldest day; older days drop off the end on NewDay.
        /// </summary>
        public readonly long[] Days = new long[31];
        /// <summary>
        /// Slot 0 is the month just closed; older months drop off the end on NewMonth.
        /// </summary>
        public readonly long[] Months = new long[12];

        /// <summary>Lifetime total, always additive — the career chart's subject.</summary>
        public long Total;

        public void Clear()
        {
            System.Array.Clear(Days, 0, Days.Length);
            System.Array.Clear(Months, 0, Months.Length);
            Total = 0;
        }

        /// <summary>The value <c>pastDay</c> days back, 0 being today.</summary>
        public long this[int pastDay] => Days[pastDay];

        /// <summary>Sets today to an intensive value; other days and total untouched.</summary>
        public void Set(long value) => Days[0] = value;

        /// <summary>Credits today and the lifetime total together.</summary>
        public void Add(long value)
        {
            Days[0] += value;
            Total += value;
        }

        /// <summary>A day's slots move back one place; today starts at zero when asked.</summary>
        public void NewDay(bool clearToday = false)
        {
            // Copy handles the overlapping range as if through a temporary buffer, so each day
            // moves back one place unharmed.
            System.Array.Copy(Days, 0, Days, 1, Days.Length - 1);
            // Without clearToday, today keeps yesterday's value as its starting level.
            if (clearToday) Days[0] = 0;
        }

        /// <summary>
        /// The bucket just completed closes the month; the others slide back.
        /// Additive subjects carry the sum of the month's days, the rest the
        /// month's closing value.
        /// </summary>
        public void NewMonth(bool sumOfDays, int date)
        {
            System.Array.Copy(Months, 0, Months, 1, Months.Length - 1);
            // NewMonth runs before NewDay in a roll, so Days[0] is still the last day of the
            // closing month.
            Months[0] = sumOfDays ? Sum(date) : Days[0];
        }

        /// <summary>The first <c>date+1</c> day slots summed, at most 30 — one month's span.</summary>
        public long Sum(int date)
        {
            long sum = 0;
            // Days beyond index date are skipped: with date 5 only slots 0-5 are summed, and at
            // most slots 0-29 for date 29 or higher.
            for (int i = 0; i < 30; i++)
                if (i <= date) sum += Days[i];
            return sum;
        }
    }
}
