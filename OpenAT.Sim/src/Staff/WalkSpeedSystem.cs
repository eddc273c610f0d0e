/*
 * Runs the staff work that happens each day and each tick, plus the two strike-notice commands.
 * WalkSpeedSystem updates each player's walk speed on their new day. On each tick,
 * AdvisorChatterSystem asks IsDue. When due, it draws 0, 1 or 2 per player from one generator
 * seeded with date plus time, and Speak hands the draw to the personnel, kerosene or plane
 * advisor. Each advisor routine publishes at most one AdvisorMessage. Both strike commands
 * validate through their static Due and set StrikeNotified. The end command also clears
 * StrikeEndType, which makes its own Due false.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using System.Collections.Generic;

namespace OpenAT.Sim.Staff
{
    /// <summary>
    /// Each player's new day updates the terminal's walk speed.
    /// </summary>
    public sealed class WalkSpeedSystem : SimSystem
    {
        public override string Name => "staff.walk-speed";
        public override int Order => 1650;

        public override void OnPlayerNewDay(World w, Player p) => p.UpdateWalkSpeed();
    }

    /// <summary>
    /// The sector advisors' unsolicited tips: at each due tick of the working
    /// day one random draw per player picks which advisor may speak.
    /// </summary>
    public sealed class AdvisorChatterSystem : SimSystem
    {
        public override string Name => "staff.advisor-chatter";
        public override int Order => 9000;

        public override void OnTick(World w)
        {
            if (!AdvisorChatter.IsDue(w)) return;
            // One generator serves all players, so each player gets the next draw in the order of
            // w.Players.
            var r = new TeakRand(w.Clock.Date + w.Clock.Time);
            foreach (Player p in w.Players)
                AdvisorChatter.Speak(w, p, r.Rand(3));
        }
    }

    /// <summary>
    /// The advisors' offstage tips. Draw 0 is personnel, 1 kerosene,
    /// 2 plane status.
    /// </summary>
    public static class AdvisorChatter
    {
        /// <summary>
        /// Time must be an exact multiple of this to be due, so chatter comes only on those ticks
        /// inside the working day.
        /// </summary>
        public const int IntervalUnits = 15360;

        public static bool IsDue(World w)
        {
            GameClock c = w.Clock;
            // A clock that is not playing, a frozen clock or a called-off day all keep the
            // advisors silent.
            return c.State == DayState.Playing && !c.Frozen && !w.CallItADay
                && c.Time >= GameClock.DayStart && c.Time < GameClock.DayEnd     // between 09:00 and 18:00
                && c.Time % IntervalUnits == 0;
        }

        public static void Speak(World w, Player p, int which)
        {
            // If the player lacks the drawn advisor, that round is silent. No other advisor speaks
            // in its place.
            if (which == 0 && p.HasAdvisor(AdvisorType.Personnel)) Personnel(w, p);
            else if (which == 1 && p.HasAdvisor(AdvisorType.Kerosene)) Kerosene(w, p);
            else if (which == 2 && p.HasAdvisor(AdvisorType.PlaneAnalyst)) Planes(w, p);
        }

        private static void Personnel(World w, Player p)
        {
            // the last employee below -40 happiness not yet named today,
            // and how many employees are that unhappy
            Worker one = null;
            int unhappy = 0;
            foreach (Worker worker in w.Workers.Workers)
            {
                if (worker.Employer != p.Index || worker.Happiness >= -40) continue;
                // The count includes workers already warned, but only an unwarned one can be
                // named.
                if (!worker.WarnedToday) one = worker;
                unhappy++;
            }
            // If every unhappy worker was already named, nothing is said, however many there are.
            if (one == null) return;

            const int sector = (int)AdvisorType.Personnel;
            // With 12 unhappy employees, all of them are marked warned and one general message
            // 2299 goes out. None is named singly after that.
            if (unhappy > 10)
            {
                foreach (Worker worker in w.Workers.Workers)
                    if (worker.Employer == p.Index && worker.Happiness < -40) worker.WarnedToday = true;
                w.Events.Publish(new AdvisorMessage(p, sector, 2299));
            }
            else
            {
                one.WarnedToday = true;
                // Examples: Sex 1 pilot gives 2211, Sex 0 attendant gives 2202, and other staff
                // give 2200 plus Sex times ten.
                int text = 2200 + one.Sex * 10 + (one.IsPilot ? 1 : one.IsAttendant ? 2 : 0);
                w.Events.Publish(new AdvisorMessage(p, sector, text, one.Name));
            }
        }

        private static void Kerosene(World w, Player p)
        {
            int k = w.Kerosene;
            int[] past = w.KerosenePast;
            const int sector = (int)AdvisorType.Kerosene;
            int planes = w.OperationsBridge.Planes(w, p).Count;

            // The rules are checked in order and only the first match speaks. Above 600, a closed
            // tank that is not empty gives 3011.
            if (k > 600 && !p.TankOpen && p.TankContents > 0)
                w.Events.Publish(new AdvisorMessage(p, sector, 3011));
            else if (k < 400 && p.TankContents > p.Tank / 2 && p.Money > 20000 && p.Tank < planes * 4000)
                w.Events.Publish(new AdvisorMessage(p, sector, 3012));
            else if (k < 470 && past[9] > past[8] && past[7] > past[8] && past[6] > past[7] && past[5] > past[6]
                     && p.TankContents < p.Tank / 3 && p.Money > 20000)
                w.Events.Publish(new AdvisorMessage(p, sector, 3010));
        }

        private static void Planes(World w, Player p)
        {
            int mode = p.MechMode;
            // A mode outside 0-2 stays silent. Mode 2 speaks without appended text.
            if (mode < 0 || mode > 2) return;
            var planes = w.OperationsBridge.Planes(w, p);
            const int sector = (int)AdvisorType.PlaneAnalyst;

            // planes below 30% condition, else below 55% — the worse
            // threshold speaks first
            foreach (int threshold in new[] { 30, 55 })
            {
                var names = new List<string>();
                foreach (var plane in planes)
                    if (plane.Condition < threshold) names.Add(plane.Name);
                if (names.Count == 0) continue;
                // 4010 or 4020 covers one plane, and 4011 or 4021 covers several.
                int caption = (threshold == 30 ? 4010 : 4020)
                    + (names.Count > 1 ? 1 : 0);
                var msg = new AdvisorMessage(p, sector, caption, string.Join(", ", names));
                msg.AppendTextId = mode switch
                {
                    0 => 4030,
                    1 => 4031,
                    _ => 0,
                };
                w.Events.Publish(msg);
                return;
            }
        }
    }

    /// <summary>
    /// Marks a running strike as announced; the local player gets the
    /// strike letter.
    /// </summary>
    public sealed class StrikeStartNotifiedCommand : ICommand<World>
    {
        public readonly int Player;

        public StrikeStartNotifiedCommand(int player)
        {
            Player = player;
        }

        /// <summary>
        /// Due while a strike runs unannounced and the player is still in,
        /// during the working day from 09:11 on.
        /// </summary>
        public static bool Due(World w, Player p)
        {
            GameClock c = w.Clock;
            // From 09:11 on: in hour 9 the minute must exceed 10, and later hours pass until
            // 18:00. A player who is out, or a called-off day, blocks the notice.
            return p.StrikeHours > 0 && !p.StrikeNotified && !p.IsOut && !w.CallItADay
                && c.Hour >= 9 && c.Hour < 18 && (c.Minute > 10 || c.Hour > 9);
        }

        public CommandResult Validate(World w)
        {
            // Player indices are fixed at 0-3.
            if (Player < 0 || Player >= 4) return CommandResult.Fail("bad-player");
            if (!Due(w, w.Players[Player])) return CommandResult.Fail("strike.not-due");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            Player p = w.Players[Player];
            p.StrikeNotified = true;
            // Computer players are only flagged. Only the local player gets letter 508 with the
            // strike hours.
            if (p.Owner == PlayerOwner.Local)
                w.Events.Publish(new LetterSent(p, "Lett", 508, new object[] { p.StrikeHours }));
        }
    }

    /// <summary>
    /// Marks a strike's end as announced during the working day and clears
    /// the way it ended.
    /// </summary>
    public sealed class StrikeEndNotifiedCommand : ICommand<World>
    {
        public readonly int Player;

        public StrikeEndNotifiedCommand(int player)
        {
            Player = player;
        }

        public static bool Due(World w, Player p)
        {
            GameClock c = w.Clock;
            // This is due once StrikeHours reaches exactly 0 with an end type still set and the
            // end not yet announced.
            return p.StrikeHours == 0 && !p.StrikeNotified && p.StrikeEndType != 0 && c.Hour >= 9 && c.Hour < 18;
        }

        public CommandResult Validate(World w)
        {
            if (Player < 0 || Player >= 4) return CommandResult.Fail("bad-player");
            if (!Due(w, w.Players[Player])) return CommandResult.Fail("strike.not-due");
            return CommandResult.Success;
        }

        public void Apply(World w)
        {
            Player p = w.Players[Player];
            p.StrikeNotified = true;
            // A zero end type makes Due false, so each strike end is announced once.
            p.StrikeEndType = 0;
        }
    }
}
