/*
 * Reads debug flags from the raw process arguments. When the autoplan flag is present, Init runs
 * before the first scene loads and registers an AutoPlanStep with world setup, so a new world gets
 * rented routes and placed flights. HallShown later applies the speed and clock-advance flags, at
 * most once per session, by remembering the session in _applied. CameraX exposes the camera flag
 * as a nullable integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;
using OpenAT.View.UI;

namespace OpenAT.View.Boot
{
    /// <summary>
    /// Debug flags for a game in progress: start as usual, then the command line can
    /// bring in planned flights, fast-forward the clock and set the game speed.
    /// -openat-debug-autoplan [all] fills the human airlines' (or every airline's) planes
    /// with flights on a short rented home route at fixed hours; -openat-debug-advance N
    /// simulates N game minutes; -openat-debug-speed 0..3; -openat-debug-camera N scrolls
    /// the view. Without the flags nothing is read or placed.
    /// </summary>
    public static class DebugFlights
    {
        const string AutoPlanFlag = "-openat-debug-autoplan";
        const string AdvanceFlag = "-openat-debug-advance";
        const string SpeedFlag = "-openat-debug-speed";
        const string CameraFlag = "-openat-debug-camera";
        /// <summary>
        /// Last session HallShown handled; showing the hall again for the same session changes
        /// nothing.
        /// </summary>
        static GameSession _applied;

        /// <summary>
        /// Re-reads the arguments on each get. It is null when the flag is absent, is followed by
        /// another flag, or is not an integer: "-openat-debug-camera 640" gives 640.
        /// </summary>
        public static int? CameraX
        {
            get
            {
                return int.TryParse(
                    Value(CameraFlag),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int x)
                    ? x
                    : null;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            if (!Has(AutoPlanFlag))
                return;
            // The scope is "all" only if the next argument is "all" in any case; a bare flag gets
            // a null Value and plans the human airlines only.
            bool all = string.Equals(Value(AutoPlanFlag), "all", StringComparison.OrdinalIgnoreCase);
            World.SetupStepFactories.Add(() => new AutoPlanStep(all));
            Debug.Log("OpenAT debug: auto-planning flights for " + (all ? "every airline" : "the human airlines"));
        }

        /// <summary>Rents each airline its shortest home route within range of its first
        /// plane and sends every plane out and back on it, two whole hours apart.</summary>
        public sealed class AutoPlanStep : ISetupStep
        {
            readonly bool _all;
            public AutoPlanStep(bool all) { _all = all; }
            public string Name { get { return "debug.autoplan"; } }
            public int Order { get { return 950; } }
            public void Apply(World w, NewGameSettings s)
            {
                // The first planned airline starts at 11:00, and each later one starts an hour
                // later.
                int hour = 11;
                foreach (Player p in w.Players)
                {
                    if (p.IsOut || (!_all && p.IsComputer)) continue;
                    List<Plane> planes = new List<Plane>(p.Planes.Items);
                    if (planes.Count == 0) continue;
                    // The route is picked for the first plane's range and then used for all of
                    // that airline's planes.
                    int r = RentShortHomeRoute(w, p, planes[0]);
                    if (r < 0) { Debug.LogWarning("OpenAT debug: no home route for " + p.Airline); continue; }
                    Route route = w.RouteTable[r];
                    int rev = w.ReverseRouteIndex(r);
                    int h = hour;
                    foreach (Plane plane in planes)
                    {
                        // Planes depart two hours apart, so an airline starting at 11 fills at
                        // most five planes (11, 13, 15, 17, 19).
                        if (h > 20) break;
                        CommandResult res = w.Execute(new PlaceFlightCommand(p.Index, plane.Id, 1, route.Id, w.Clock.Date, h));
                        int leg = FlightPlanner.Duration(w, plane, route.From, route.To);
                        // The return leg is placed only if the outbound flight succeeded and a
                        // reverse route exists, one hour after arrival: departing 11 with a 2-hour
                        // leg returns at 14.
                        if (res.Ok && rev >= 0)
                            w.Execute(new PlaceFlightCommand(p.Index, plane.Id, 1, w.RouteTable[rev].Id, w.Clock.Date, h + leg + 1));
                        Debug.Log("OpenAT debug: " + p.Airline + " " + plane.Name + " "
                                  + w.City(route.From).Name + "-" + w.City(route.To).Name + " at " + h + ":00 ("
                                  + (res.Ok ? "ok" : res.ToString()) + ")");
                        h += 2;
                    }
                    hour++;
                }
            }

            static int RentShortHomeRoute(World w, Player p, Plane pl)
            {
                List<int> candidates = new List<int>();
                // Only routes leaving the world's HomeCity qualify, with Distance no more than the
                // plane's Range times 1000.
                for (int i = 0; i < w.RouteTable.Count; i++)
                    if (w.RouteTable[i].From == w.HomeCity
                        && w.Distance(w.RouteTable[i].From, w.RouteTable[i].To) <= pl.Range * 1000)
                        candidates.Add(i);
                // Shortest first, with ties broken by table index, so the choice does not depend
                // on sort stability.
                candidates.Sort((a, b) =>
                {
                    int c = w.Distance(w.RouteTable[a].From, w.RouteTable[a].To)
                               .CompareTo(w.Distance(w.RouteTable[b].From, w.RouteTable[b].To));
                    return c != 0 ? c : a.CompareTo(b);
                });
                // An already licensed route is taken as is. Otherwise each candidate is rented in
                // turn until one rental succeeds, and -1 means none could be used.
                foreach (int r in candidates)
                {
                    if (p.RentRoutes[r].Licensed) return r;
                    if (w.Execute(new RentRouteCommand(p.Index, r)).Ok) return r;
                }
                return -1;
            }
        }

        /// <summary>First manager screen of a game: speed and clock. The debug step
        /// has already run at setup.</summary>
        public static void HallShown(GameApp app)
        {
            GameSession s = app?.Session;
            if (s == null || s == _applied) return;
            _applied = s;
            World w = s.World;
            // A non-integer value leaves the speed alone; out-of-range values clamp, so "9" gives
            // 3.
            if (int.TryParse(Value(SpeedFlag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int speed))
                w.Local.GameSpeed = Mathf.Clamp(speed, 0, 3);
            if (int.TryParse(Value(AdvanceFlag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) && minutes > 0)
            {
                long target = w.AbsoluteMinute + minutes;
                int safety = 0;
                // Ticks until the clock reaches or passes the target, capped at 200000 ticks.
                while (w.AbsoluteMinute < target && safety++ < 200000)
                {
                    // A frozen clock is restarted with StartWorkingDay before each tick, so the
                    // advance goes on past points where the clock stops.
                    if (w.Clock.Frozen) w.StartWorkingDay();
                    w.Tick();
                }
                Debug.Log("OpenAT debug: advanced to day " + w.Clock.Date + " " + w.Clock.ClockText);
            }
        }

        static bool Has(string name)
        {
            foreach (string a in Environment.GetCommandLineArgs())
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string Value(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            // A flag given as the last argument has no value, and a following word starting with
            // "-" is refused, so "-openat-debug-camera -100" reads as null.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)
                    && !args[i + 1].StartsWith("-"))
                    return args[i + 1];
            return null;
        }
    }
}
