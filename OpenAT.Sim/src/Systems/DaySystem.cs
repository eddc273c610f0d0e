/*
 * Drives the day cycle on the clock. On each tick, DaySystem turns a running, unfrozen day into
 * evening once the time reaches DayEnd or the day is called, runs the evening hooks, publishes
 * EveningStarted and leaves the clock at Night. At exactly DayStart during the night it enters a
 * frozen morning, runs the morning hooks and publishes MorningStarted. The new-day hooks here use
 * Order values 0, 1300, 1800 and 3000: they reseed random streams, advance the date, run the
 * per-player new days and clear the call-it-a-day flags.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Systems
{
    /// <summary>
    /// Game flow: evening and morning are entered here. Per-person and per-player day
    /// hooks reseed the random streams.
    /// </summary>
    public sealed class DaySystem : SimSystem
    {
        public const string SystemName = "core.day";
        public const int StepAdvanceDate = 1300;
        public const int StepPlayerNewDay = 1800;

        public override string Name => SystemName;
        public override int Order => 0;

        public override void OnTick(World w)
        {
            var c = w.Clock;

            if (c.State == DayState.Playing && !c.Frozen)
                if (c.Time >= GameClock.DayEnd || w.CallItADay)
                {
                    // Evening lasts only while the evening hooks and the publish run; the block
                    // ends with the clock at Night.
                    c.State = DayState.Evening;
                    w.Systems.RunEvening(w);
                    w.Events.Publish(new EveningStarted(c.Date));
                    c.State = DayState.Night;
                }

            // Needs Time to equal DayStart exactly, not just to have passed it.
            if (c.State == DayState.Night && c.Time == GameClock.DayStart)
            {
                c.State = DayState.Morning;
                // Morning hooks see a frozen clock, and nothing in this method unfreezes it;
                // SimDriver.Advance ends its batch when the clock freezes.
                c.Frozen = true;
                c.TimeSlice = 0;
                w.Systems.RunMorning(w);
                w.Events.Publish(new MorningStarted(c.Date));
            }
        }

        public override void OnNewDay(World w)
        {
            // The two per-person streams reseed from the date.
            w.PersonRandCreate.SetSeed(w.Clock.Date);
            w.PersonRandMisc.SetSeed(w.Clock.Date);
        }

        /// <summary>
        /// Example: on date 10, player 2's walk stream gets seed 12, while every player's extra
        /// stream restarts from 0 each day.
        /// </summary>
        public override void OnPlayerNewDay(World w, Player p)
        {
            // The walk stream gets date plus index, the extra stream zero.
            p.WalkRandom.SetSeed(w.Clock.Date + p.Index);
            p.ExtraRandom.SetSeed(0);
        }
    }

    public sealed class AdvanceDateSystem : SimSystem
    {
        public override string Name => "core.advance-date";
        public override int Order => DaySystem.StepAdvanceDate;
        /// <summary>
        /// Hooks the date advance into the new-day pass with Order 1300.
        /// </summary>
        public override void OnNewDay(World w) => w.AdvanceDate();
    }

    public sealed class PlayerNewDaySystem : SimSystem
    {
        public override string Name => "core.player-new-day";
        public override int Order => DaySystem.StepPlayerNewDay;
        public override void OnNewDay(World w) => w.RunPlayerNewDays();
    }

    public sealed class EndOfNightSystem : SimSystem
    {
        public override string Name => "core.end-of-night";
        public override int Order => 3000;

        public override void OnNewDay(World w)
        {
            // Without clearing w.CallItADay, DaySystem would start the evening again on the next
            // playing tick, and SimDriver would stay at the night level.
            foreach (var p in w.Players) p.CalledItADay = false;
            w.CallItADay = false;
        }
    }
}
