using System;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Finance
{
    /// <summary>Counts down the remainder of a resolved strike; clearing it ends the strike.</summary>
    public sealed class StrikeCountdownSystem : SimSystem
    {
        public override string Name => "finance.strike-countdown";
        public override int Order => 700;

        public override void OnMinute(World w)
        {
            foreach (var p in w.Players)
            {
                // The prefix decrement runs only when the earlier checks pass, so a zero countdown
                // never wraps below zero and a player with no active strike is never touched.
                if (!p.IsOut && p.StrikeHours != 0 && p.StrikeEndCountdown != 0 && --p.StrikeEndCountdown == 0)
                {
                    p.StrikeHours = 0;
                    // Only the local player's notification flag is reset, so the strike-ended
                    // message can be shown again next time.
                    if (p.Owner == PlayerKind.Local) { p.StrikeNotified = false; }
                    w.Events.Publish(new StrikeEnded(p, p.StrikeEndType));
                }
            }
        }
    }

    /// <summary>Starts and ticks strikes. Runs on the hour.</summary>
    public sealed class StrikeHourSystem : SimSystem
    {
        public override string Name => "finance.strike-hour";
        public override int Order => 800;

        public override void OnMinute(World w)
        {
            // OnMinute is used as an hourly tick: every check below runs once per hour at minute
            // zero.
            if (w.Clock.Minute != 0) { return; }

            // 5-up: auto-strike at 10:00 for a local player whose staff
            // has been unhappy too long.
            int hour = w.Clock.Hour, date = w.Clock.Date;
            var ph = w.Workers;
            int localIdx = w.LocalPlayer;
            if (hour == 10)
            {
                var local = w.Players[localIdx];
                // A strike already running or already planned blocks a new plan, so the mood check
                // never stacks strikes.
                if (!local.IsOut && local.StrikeHours == 0 && !local.StrikePlanned)
                {
                    int mood = ph.Mood(localIdx);
                    // Two thresholds: mildly unhappy staff (mood below 20) need more than 7
                    // strike-free days, openly unhappy staff (below 0) need only more than 3.
                    if ((mood < 20 && local.DaysWithoutStrike > 7)
                        || (mood < 0 && local.DaysWithoutStrike > 3))
                    {
                        local.StrikePlanned = true;
                    }
                }
            }

            // Every hour: a planned strike breaks out once a plane stands at a
            // city or lands within the next two hours; active strikes count down.
            foreach (var p in w.Players)
            {
                if (p.IsOut) { continue; }

                // Planned strikes only break out between 07:00 and 17:00 and not after the day has
                // been called.
                if (p.StrikePlanned && hour > 6 && hour < 18 && !w.CallItADay)
                {
                    bool blockedByLanding = false;
                    foreach (var plane in w.OperationsBridge.Planes(w, p))
                    {
                        if (plane.StandingAtCity) { blockedByLanding = true; }
                        // A landing counts when it falls on today at this hour or either of the
                        // next two; a negative hour means no landing is scheduled.
                        if (plane.NextLandingHour >= 0 && plane.NextLandingDate == date
                            && (plane.NextLandingHour == hour || plane.NextLandingHour == hour + 1 || plane.NextLandingHour == hour + 2))
                        { blockedByLanding = true; }
                    }
                    if (blockedByLanding)
                    {
                        p.StrikePlanned = false;
                        p.StrikeEndCountdown = 0;
                        p.StrikeNotified = false;

                        // Seeded from date plus hour, so the same moment always draws the same
                        // strike length.
                        var rand = new TeakRand(date + hour);
                        // Length rule: more than 10 strike-free days gives a short 2-hour strike,
                        // very low average happiness a 72-hour one, otherwise 4 to 23 hours.
                        if (p.DaysWithoutStrike > 10) { p.StrikeHours = 2; }
                        else if (ph.AverageHappiness(localIdx) < -10) { p.StrikeHours = 72; }
                        else { p.StrikeHours = 4 + rand.Rand(20); }
                        p.DaysWithoutStrike = 0;

                        // Paper 1 carries the strike story; the local player's strike gets
                        // priority 35 against 25 for the others.
                        w.Newspapers.AddOverride(1, 2090, "STREIK", 0, 25 + (p.Index == localIdx ? 10 : 0), p.Airline);
                        w.Events.Publish(new StrikeStarted(p, p.StrikeHours));
                    }

                }
                else if (p.StrikeHours > 0)
                {
                    // This branch is skipped in the hour a strike starts because of the else, so
                    // the first decrement comes an hour later.
                    p.StrikeHours--;
                    if (p.StrikeHours == 0 && p.Owner == PlayerKind.Local)
                    {
                        p.StrikeNotified = false;
                        p.StrikeEndType = 3;
                        // Only a local strike that runs out on its own costs staff happiness and
                        // reports end type 3.
                        ph.AddHappiness(p.Index, -10);
                        w.Events.Publish(new StrikeEnded(p, 3));
                    }
                }
            }
        }
    }

    /// <summary>Hourly share prices: every player is handed to the share price rule
    /// together with a random sample seeded from the clock.</summary>
    public sealed class SharePriceSystem : SimSystem
    {
        public override string Name => "finance.share-prices";
        public override int Order => 100;

        public override void OnHour(World w)
        {
            var rule = w.Rules.Get<ISharePriceRule>();
            foreach (var p in w.Players)
            {
                // Every player gets the same seed within an hour, so all players receive the same
                // sample from 0 to 999.
                var rnd = new TeakRand(w.Clock.Date + w.Clock.Minute + w.Clock.Hour);
                rule.Hourly(w, p, rnd.Rand(1000));
            }
        }
    }

    /// <summary>Evening statistics: updates every player's statistics at the end of the day.</summary>
    public sealed class EveningStatisticsSystem : SimSystem
    {
        public override string Name => "finance.evening-statistics";
        public override int Order => 100;
        public override void OnEvening(World w) => w.UpdateStatistics();
    }
}
