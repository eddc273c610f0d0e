using System;

namespace OpenAT.Sim.Core;

/// <summary>
/// Calendar and time-of-day. Pure fixed-step integer arithmetic: 1000 units per in-game
/// minute, so a day is 1_440_000 units.
/// </summary>
public sealed class GameClock
{
    public const int UnitsPerMinute = 1_000;
    public const int UnitsPerHour   = 60   * 1_000;    // 60_000
    public const int UnitsPerDay    = 1440 * 1_000;    // 1_440_000
    /// <summary>
    /// At 20 ticks per second and 30 units per tick, one real second advances 600 units, i.e. 0.6
    /// in-game minutes.
    /// </summary>
    public const int UnitsPerTick   = 30;
    public const int TicksPerSecond = 20;              /* fixed 20 Hz */

    // ---- day state thresholds ----
    public const int DayStart = 540_000;   // 09:00
    public const int DayEnd   = 1_080_000; // 18:00

    public int Date;
    public int TimeSlice;
    public long TicksPlayed;
    /// <summary>Unix timestamp of day 0.</summary>
    public long StartTime;
    /// <summary>Weekday of day 0, Mon=0..Sun=6.</summary>
    public int StartWeekday;
    public int Weekday;
    /// <summary>
    /// Starts at 09:00, equal to DayStart.
    /// </summary>
    public int Time = DayStart;
    public DayState State = DayState.Morning;
    public bool Frozen = true;

    public int Hour         => Time / UnitsPerHour;
    /// <summary>
    /// Example: Time 545_000 gives minute 545 of the day, hour 9, minute 5.
    /// </summary>
    public int Minute       => (Time / UnitsPerMinute) % 60;
    public int MinuteOfDay  => Time / UnitsPerMinute;

    /// <summary>
    /// Example: At(16, 0) is 960_000.
    /// </summary>
    public static int At(int hour, int minute = 0) => hour * UnitsPerHour + minute * UnitsPerMinute;

    /// <summary>Mon=0..Sun=6.</summary>
    public int DisplayWeekday => (StartWeekday + Date) % 7;

    /// <summary>Clock reading, e.g. "09:05".</summary>
    public string ClockText => $"{Hour,2}:{Minute:00}";

    /// <summary>Full calendar date = <see cref="StartTime"/> (a Unix timestamp) + Date days.</summary>
    public DateTime CalendarDate => new DateTime(1970, 1, 1).AddSeconds(StartTime).AddDays(Date);

    /// <summary>
    /// Season from the calendar date, keyed on <c>month * 30 + day</c>:
    /// 0 for 95–170, 1 for 171–251, 2 for 252–379, 3 otherwise.
    /// </summary>
    public int Season
    {
        get
        {
            var date = CalendarDate;
            // Month*30+day is only an approximate day of year; for example 15 March gives 105 and
            // 31 December gives 391, which falls through to 3.
            var key = date.Month * 30 + date.Day;
            if (key >= 95 && key <= 170) return 0;
            if (key >= 171 && key <= 251) return 1;
            if (key >= 252 && key <= 379) return 2;
            return 3;
        }
    }

    /// <summary>Day of week (0 = Sunday) of a Unix timestamp — pure arithmetic, no
    /// timezone involvement.</summary>
    public static int SundayBasedWeekday(long unixSeconds)
    {
        // Floors toward negative infinity so timestamps before 1970 land on the right day; plain
        // division would round toward zero.
        var days = unixSeconds >= 0 ? unixSeconds / 86400 : (unixSeconds - 86399) / 86400;
        // Day 0 (1 Jan 1970) was a Thursday, hence +4; the double modulo keeps the result in 0..6
        // for negative day counts.
        return (int)(((days + 4) % 7 + 7) % 7);
    }

    /// <summary>Set the calendar from the save's start time.</summary>
    public void InitCalendar(long startTime)
    {
        StartTime = startTime;
        // Adding 6 mod 7 shifts Sunday-based 0..6 to Monday-based: Sunday 0 becomes 6, Monday 1
        // becomes 0.
        StartWeekday = (SundayBasedWeekday(startTime) + 6) % 7;
        Weekday = StartWeekday;
    }
}
