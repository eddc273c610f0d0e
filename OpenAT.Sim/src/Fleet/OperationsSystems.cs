/*
 * Registers the running game systems as Lambda objects, which forward the world's minute, hour,
 * new-day, per-player new-day and morning hooks to delegates. Most minute-level systems check the
 * clock themselves and only act at certain minutes of the hour. Morning handles the difficulty-19
 * order flights and manager orders and clears the daily flight counters.
 */
using System;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet
{
    /// <summary>
    /// Die laufenden Systeme des Spielbetriebs: Nachtjobs, Minuten- und Stundenschritte und der Morgen.
    /// </summary>
    public static class OperationsSystems
    {
        /// <summary>Namenspraefix der Systeme.</summary>
        public const string Prefix = "ops.";
        public static void Register(World w)
        {
            // The order values given here are passed through the Order property unchanged.
            w.Systems.Add(new Lambda("ops.boards-refill", 1400,
                newDay: x => ContractBoardsNight(x)));
            w.Systems.Add(new Lambda("ops.museum", 2000,
                newDay: PlaneMarket.CreateUsedPlanes));
            w.Systems.Add(new Lambda("ops.route-demand", 2200,
                newDay: RouteOps.UpdateDemand));
            w.Systems.Add(new Lambda("ops.auction-resolve", 2400,
                newDay: x => x.Auctions.Resolve(x)));
            w.Systems.Add(new Lambda("ops.gates-renumber", 2500,
                newDay: GatePlanner.Renumber));
            // Auctions are posted Min(Date + 2, 7) days ahead. For example, date 0 gives 2 and
            // date 5 or later gives 7. The resolve step at order 2400 is registered before this
            // posting step at 2600.
            w.Systems.Add(new Lambda("ops.auction-post", 2600,
                newDay: x => x.Auctions.Randomize(x, Math.Min(x.Clock.Date + 2, 7))));
            // Resets the per-player daily flags: gates run out, and whether the museum was visited
            // today.
            w.Systems.Add(new Lambda("ops.daily-reset", 300,
                playerNewDay: (x, p) => { p.OutOfGates = 0; p.VisitedMuseumToday = false; }));
            w.Systems.Add(new Lambda("ops.routes-daily", 1100,
                playerNewDay: RouteOps.DailyUpdate));
            w.Systems.Add(new Lambda("ops.contracts-daily", 1700,
                playerNewDay: ContractUsage.DailyUpdate));
            w.Systems.Add(new Lambda("ops.plane-upkeep", 2100,
                playerNewDay: Maintenance.NightlyUpkeep));
            // Runs at minutes 0, 5, …, 55. Incidents run every fourth minute, breakdowns at minute
            // 0, landings at 15 and departures at 30.
            w.Systems.Add(new Lambda("ops.refill-ticks", 200,
                minute: x => { if (x.Clock.Minute % 5 == 0) ContractBoards.Tick(x); }));
            w.Systems.Add(new Lambda("ops.breakdowns", 800,
                minute: x => { if (x.Clock.Minute == 0) FlightOps.Breakdowns(x); }));
            w.Systems.Add(new Lambda("ops.incidents", 1200,
                minute: x => { if (x.Clock.Minute % 4 == 0) FlightOps.Incidents(x); }));
            w.Systems.Add(new Lambda("ops.landings", 3000,
                minute: x => { if (x.Clock.Minute == 15) FlightOps.Landings(x); }));
            w.Systems.Add(new Lambda("ops.departures", 3100,
                minute: x => { if (x.Clock.Minute == 30) FlightOps.Departures(x); }));
            // The home-airport step and the refit step run on every minute without a clock check.
            w.Systems.Add(new Lambda("ops.home-airport", 3200,
                minute: FlightOps.HomeAirportStep));
            w.Systems.Add(new Lambda("ops.refits", 3300,
                minute: FlightOps.ApplyRefits));
            w.Systems.Add(new Lambda("ops.flights-hourly", 200,
                hour: FlightOps.Hourly));
            w.Systems.Add(new Lambda("ops.morning", 300, morning: Morning));
        }

        /// <summary>
        /// At night the boards are refilled with a null seed and false, unlike the seeded fill
        /// during setup.
        /// </summary>
        private static void ContractBoardsNight(World w) { ContractBoards.FillAll(w, null, false); }

        /// <summary>Morgens: bei Schwierigkeit 19 die Auftragsflüge setzen und menschlichen Spielern je 5 Manager-Aufträge geben; die Flugzaehler des Tages gehen auf Null.</summary>
        private static void Morning(World w)
        {
            // Players who are out are skipped. Computer players still get order flights but no
            // manager orders.
            if (w.Difficulty == 19)
                foreach (Player player in w.Players)
                {
                    if (player.IsOut) continue;
                    // Only on day 0 is the value 2 plus the low bit of the player index, so even
                    // indexes get 2 and odd indexes get 3. On every later morning it is 0.
                    player.FlightCounters.OrderFlightsToday = w.Clock.Date == 0 ? 2 + (player.Index & 1) : 0;
                    if (player.IsComputer) continue;
                    for (int i = 0; i < 5; i++)
                    {
                        // For i = 0 to 4, i / 2 gives 0, 0, 1, 1, 2 as the first argument of
                        // ManagerOrder.
                        Contract contract = ContractGenerator.ManagerOrder(w, i / 2, player.ContractRandom);
                        player.Contracts.Add(contract);
                        w.Events.Publish(new ContractAccepted { Player = player, Contract = contract, Source = ContractSource.ManagerOrder });
                    }
                }
            // FlightsToday is cleared for every player who is not out, at every difficulty.
            foreach (Player player in w.Players)
                if (!player.IsOut) player.FlightCounters.FlightsToday = 0;
        }

        /// <summary>Ein System aus Delegaten für Minute, Stunde, neuen Tag, Spieler-Tag und Morgen.</summary>
        public sealed class Lambda : SimSystem
        {
            /// <summary>
            /// Every hook is optional. A hook whose delegate is null does nothing when the world
            /// calls it.
            /// </summary>
            private readonly string _name;
            private readonly int _order;
            private readonly Action<World>? _minute, _hour, _newDay, _morning;
            private readonly Action<World, Player>? _playerNewDay;
            public Lambda(string name, int order, Action<World>? minute = null, Action<World>? hour = null,
                Action<World>? newDay = null, Action<World, Player>? playerNewDay = null, Action<World>? morning = null)
            { _name = name; _order = order; _minute = minute; _hour = hour; _newDay = newDay; _playerNewDay = playerNewDay; _morning = morning; }
            public override string Name => _name;
            public override int Order => _order;
            public override void OnMinute(World w) => _minute?.Invoke(w);
            public override void OnHour(World w) => _hour?.Invoke(w);
            public override void OnNewDay(World w) => _newDay?.Invoke(w);
            public override void OnPlayerNewDay(World w, Player p) => _playerNewDay?.Invoke(w, p);
            public override void OnMorning(World w) => _morning?.Invoke(w);
        }
    }
}
