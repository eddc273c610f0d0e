using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Tutorial;

namespace OpenAT.Sim.AI;

/// <summary>
/// AI.BAS — the robot system: the systems that make up a computer player's
/// daily life, the new-game setup step and the hall events the brain reacts to.
/// </summary>
public static class AiSystems
{
    /// <summary>Installs the AI systems, the AI setup step and the event hooks.</summary>
    public static void Register(World w)
    {
        w.Systems.Add(new PumpSystem());
        w.Systems.Add(new CalledPlayerDecaySystem());
        w.Systems.Add(new RobotInitSystem());
        w.Systems.Add(new RoutePlanSystem());
        w.Systems.Add(new SympathyDriftSystem());
        w.Systems.Add(new FlightCountSystem());
        w.SetupSteps.Add(new AiSetup());
        // Only computer players still in the game hand an arrival to the brain; a human's arrival
        // leaves the robot state alone.
        w.Events.Subscribe<Hall.RoomRequested>(e => {
            var p = w.Players[e.Player];
            if (p.IsComputer && !p.IsOut) w.Rules.Get<IRobotBrain>().Arrived(w, p, e.Room);
        });
        w.Events.Subscribe<Hall.HallRequest>(e => {
            // The event can carry a player outside the four seats, so it is filtered before
            // indexing Players.
            if (e.Player < 0 || e.Player >= Player.Count) return;
            var p = w.Players[e.Player];
            if (!p.IsComputer || p.IsOut) return;
            // Only request kinds 7, 8 and 9 are passed on as busy rooms; every other hall request
            // is ignored here.
            if (e.Kind is HallRequest.ThrownOut or HallRequest.ThrownOutBoard or HallRequest.Forbidden) w.Rules.Get<IRobotBrain>().RoomBusy(w, p, e.Room);
        });
        // FlightsToday is cleared each new day by FlightCountSystem while FlightsTotal is never
        // cleared, so the runner can diff totals across a day.
        w.Events.Subscribe<FlightBooked>(e => { w.AI.FlightsToday[e.Player.Index]++; w.AI.FlightsTotal[e.Player.Index]++; });
    }

    /// <summary>SCHEDULER_LOOP. Every tick between opening and closing each
    /// player still in the game gets a pump pass.</summary>
    public sealed class PumpSystem : SimSystem
    {
        public const string SystemName = "ai.pump";
        public override string Name => SystemName;
        public override int Order => 330;

        public override void OnTick(World w)
        {
            var clock = w.Clock;
            // The window is exclusive at 540000 and inclusive at 1080000, so no pump runs on the
            // opening tick itself.
            if (clock.Frozen || clock.Time <= GameClock.DayStart || clock.Time > GameClock.DayEnd)
                return;
            // While the tutorial holds the figures still, no robot moves or plans.
            if (!TutorialEngine.FiguresMayMove(w)) return;
            var brain = w.Rules.Get<IRobotBrain>();
            foreach (var p in w.Players)
                if (!p.IsOut) brain.Pump(w, p);
        }

        /// <summary>Every 10 minutes, once the day is actually open and every
        /// player is in the hall, the busy marks are cleared
        /// (RESET_ROOM_CONTROL).</summary>
        public override void OnMinute(World w)
        {
            var hall = w.Hall;
            if (hall == null || w.Clock.Minute % 10 != 0) return;
            var t = w.Clock.Time;
            if (t <= GameClock.DayStart || t > GameClock.DayEnd) return;
            foreach (var p in hall.Players)
                if (!p.InHall) return;
            Array.Clear(hall.RoomBusy, 0, hall.RoomBusy.Length);
        }
    }

    /// <summary>On odd dates a robot's called-player count decays by one.</summary>
    public sealed class CalledPlayerDecaySystem : SimSystem
    {
        public override string Name => "ai.called-player-decay";

        public override int Order => 900;

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Decay happens only on odd dates and never takes the count below zero.
            if ((w.Clock.Date & 1) != 0 && p.Robot.CalledPlayer > 0)
                p.Robot.CalledPlayer--;
        }
    }

    /// <summary>RESET_ROOM_COUNTER and MORNING_INIT, in the order NEW_DAY_BEGINS
    /// meets them.</summary>
    public sealed class RobotInitSystem : SimSystem
    {
        public override string Name => "ai.robot-init";

        public override int Order => 1800;

        /// <summary>
        /// Occupancy counts are dropped wholesale, so a robot still listed in a room from yesterday
        /// no longer holds it.
        /// </summary>
        public override void OnNewDay(World w) => Array.Clear(w.AI.RoomOccupancy, 0, w.AI.RoomOccupancy.Length);

        public override void OnPlayerNewDay(World w, Player p)
        {
            // Order 1800 runs after the occupancy reset and before route planning at 2200, so the
            // morning queue exists before routes are planned.
            if (p.IsComputer) w.Rules.Get<IRobotBrain>().MorningInit(w, p);
        }
    }

    /// <summary>Each new day every computer player in route mode plans its
    /// routes.</summary>
    public sealed class RoutePlanSystem : SimSystem
    {
        public override string Name => "ai.plan-routes";

        public override int Order => 2200;

        public override void OnPlayerNewDay(World w, Player p)
        {
            if (p.IsComputer && p.Robot.RouteMode)
                w.Rules.Get<IRobotBrain>().PlanRoutes(w, p);
        }
    }

    /// <summary>RECALC_SYMPATHY, in AMain.BAS. Runs once per new day.</summary>
    public sealed class SympathyDriftSystem : SimSystem
    {
        public override string Name => "ai.sympathy-drift";

        public override int Order => 2800;

        public override void OnNewDay(World w) => Drift(w);

        public static void Drift(World w)
        {
            for (int a = 0; a < Player.Count; a++)
            {
                for (int b = 0; b < Player.Count; b++)
                {
                    var pa = w.Players[a];
                    var pb = w.Players[b];
                    long myDebt = pa.Today.Total;
                    long theirDebt = pb.Today.Total;
                    // Only a human target can lose sympathy from debt; for a computer target the
                    // factor is zero.
                    int fine = pb.IsComputer ? 0 : 1;
                    // Sympathy at 25 or above is never lowered by debt, and a target with no debt
                    // is never punished.
                    if (a != b && pa.Sympathy[b] < 25 && theirDebt > 0)
                    {
                        // Both thresholds can hit at once: with a debt gap of 2,000,000 a hostile
                        // rival loses 12 points, otherwise 6.
                        if (pa.Sympathy[b] < -50 && theirDebt > myDebt)
                        {
                            if (theirDebt > myDebt + 1000000) pa.Sympathy[b] -= 10 * fine;
                            if (theirDebt > myDebt + 100000) pa.Sympathy[b] -= 2 * fine;
                        }
                        else if (theirDebt > myDebt * 2)
                        {
                            if (theirDebt > myDebt + 1000000) pa.Sympathy[b] -= 5 * fine;
                            if (theirDebt > myDebt + 100000) pa.Sympathy[b] -= fine;
                        }
                    }
                    // Strong feelings melt towards zero each day.
                    if (Math.Abs(pa.Sympathy[b]) > 70) pa.Sympathy[b] = pa.Sympathy[b] * 69 / 70;
                }
            }
        }
    }

    /// <summary>FLIGHT_COUNT_RESET, called from AMain's NEW_DAY_BEGINS.</summary>
    public sealed class FlightCountSystem : SimSystem
    {
        public override string Name => "ai.flight-count";

        /// <summary>
        /// Order 50 puts the reset ahead of every other new-day system, before anything can book a
        /// flight for the new day.
        /// </summary>
        public override int Order => 50;

        public override void OnNewDay(World w) => Array.Clear(w.AI.FlightsToday, 0, w.AI.FlightsToday.Length);
    }

    /// <summary>SET_PLAYERS' fresh-game branch: the AI seed, every player's
    /// new-game defaults, each player's walk seed and each robot's first
    /// morning.</summary>
    public sealed class AiSetup : ISetupStep
    {
        public string Name => "ai";
        public int Order => 950;

        public void Apply(World w, NewGameSettings s)
        {
            // The seed is stored before any player setup, so NewGame and MorningInit see it.
            w.AI.Seed = s.Seed;
            var brain = w.Rules.Get<IRobotBrain>();
            // Every player gets defaults first, because MorningInit reads other players' state set
            // here.
            foreach (var p in w.Players) brain.NewGame(w, p);
            foreach (var p in w.Players)
            {
                // Each seat gets a distinct walk seed from the date plus its index.
                p.WalkRandom.SetSeed(w.Clock.Date + p.Index);
                if (p.IsComputer) brain.MorningInit(w, p);
            }
        }
    }
}
