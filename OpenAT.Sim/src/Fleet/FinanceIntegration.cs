/*
 * Plugs player-backed implementations of the finance rule interfaces into a World's rule set,
 * turns simulation events into player statistics and counters, and adds ConnectFlags as a system.
 * The statistic handlers run whenever the matching event is published, adding income as positive
 * values and expenses as negative ones. ConnectFlags recounts each player's home-to-mission-city
 * links from the current flight plans and rented routes. The nested binding classes forward each
 * rule call to the matching Player member, and a few of them return fixed values.
 */
using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.Fleet
{
    /// <summary>Wires the finance rules, the statistics and the connect-flag
    /// system into a World. Calling Register twice would duplicate systems,
    /// so call it once per World.</summary>
    public static class FinanceIntegration
    {
        public static void Register(World w)
        {
            // Each implementation set here is a stateless wrapper that reads or calls the Player
            // passed to it.
            w.Rules.Set<Finance.IOperationsBridge>(new FleetOperationsBridge());
            w.Rules.Set<IFuelAccount>(new PlayerFuelAccount());
            w.Rules.Set<IMechanicLevel>(new PlayerMechanicLevel());
            w.Rules.Set<IStrikeStatus>(new PlayerStrikeStatus());
            w.Rules.Set<ICrewMapping>(new WorkerCrewMapping());
            w.Rules.Set<IPurchaseRebate>(new BodyguardPurchaseRebate());
            w.Rules.Set<IMaintenanceBooking>(new FinanceMaintenanceBooking());
            w.Rules.Set<IIncidentEconomics>(new FinanceIncidentEconomics());
            w.Rules.Set<IFlightSabotageState>(new SecurityFlagsSabotageState());
            SubscribeStatistics(w);
            // ConnectFlags goes in as the last delegate, under the name ops.connect-flags with
            // order 200, and the other four hooks are left null.
            w.Systems.Add(new OperationsSystems.Lambda("ops.connect-flags", 200, null, null, null, null, ConnectFlags));
        }

        private static void SubscribeStatistics(World w)
        {
            w.Events.Subscribe<FlightBooked>(e =>
            {
                var s = e.Player.Statistics;
                var c = e.Player.Counters;
                // Divides by 1609, the metres in a mile, and truncates: a distance of 5000 adds 3,
                // and anything under 1609 adds 0.
                c.Miles += e.DistanceM / 1609;
                if (e.Kind == FlightKinds.Route || e.Kind == FlightKinds.Order)
                {
                    // The statistics count both passenger fields, while Counters.Passengers below
                    // only gets e.Passengers.
                    s.Add(StatId.Passengers, e.Passengers + e.PassengersFC);
                    s.Add(StatId.Flights, 1);
                    if (e.TouchesHome) s.Add(StatId.HomePassengers, e.Passengers + e.PassengersFC);
                    c.Passengers += e.Passengers;
                }
                if (e.Kind == FlightKinds.Route) s.Add(StatId.IncomeRoutes, e.Income);
                if (e.Kind == FlightKinds.Order) s.Add(StatId.IncomeOrders, e.Income);
                if (e.ContractCounted) c.Orders++;
                if (e.OrderFlightCounted) c.OrderFlights++;
                // Fuel and food cost are booked together as one negative kerosene expense for
                // every flight kind.
                s.Add(StatId.ExpenseKerosene, -(e.FuelCost + e.FoodCost));
                if (e.FreightTons > 0)
                {
                    c.Freight += e.FreightTons;
                    if (e.FreightFree) c.ReliefFreight += e.FreightTons;
                }
            });
            w.Events.Subscribe<PassengersEvaluated>(e => { e.Player.Statistics.Add(StatId.SatisfiedPassengers, e.Satisfied); e.Player.Statistics.Add(StatId.UnsatisfiedPassengers, e.Unsatisfied); });
            w.Events.Subscribe<FlightDelayed>(e => e.Player.Statistics.Add(StatId.Delays, 1));
            w.Events.Subscribe<ContractAccepted>(e =>
            {
                // The branches exclude each other: a freight contract counts only as a freight
                // order, a last-minute one only as a last-minute order, and a spare-part contract
                // counts as neither.
                if (e.Freight != null) e.Player.Statistics.Add(StatId.FreightOrders, 1);
                else if (e.Source == Contracts.ContractSource.LastMinute) e.Player.Statistics.Add(StatId.LastMinuteOrders, 1);
                else if (e.Source != Contracts.ContractSource.SparePart) e.Player.Statistics.Add(StatId.Orders, 1);
            });
            w.Events.Subscribe<ContractExpired>(e => { if (e.Penalty > 0) e.Player.Statistics.Add(StatId.ExpensePenalties, -e.Penalty); });
            // The sign of Cost picks the category and is then flipped: a cost of 500 adds -500 to
            // ExpenseOther, a cost of -500 adds 500 to IncomeOther, and 0 adds 0 to IncomeOther.
            w.Events.Subscribe<PlaneRefitted>(e => e.Player.Statistics.Add(e.Cost > 0 ? StatId.ExpenseOther : StatId.IncomeOther, -e.Cost));
            w.Events.Subscribe<PlaneTraded>(e =>
            {
                // Trades whose Source is "start" leave the statistics as they are; a sale adds the
                // price as income and a purchase adds its negative as an expense.
                if (e.Source == "start") return;
                if (e.Sold) e.Player.Statistics.Add(StatId.IncomeOther, e.Price);
                else e.Player.Statistics.Add(StatId.ExpenseOther, -e.Price);
            });
        }

        /// <summary>On difficulty 3, counts for each player the directions
        /// between the home city and the mission cities, inbound and outbound,
        /// that a planned route flight covers on a licensed route loaded above
        /// 20. Rebuilt from scratch on every call.</summary>
        public static void ConnectFlags(World w)
        {
            // On any other difficulty the method returns before touching the counters.
            if (w.Difficulty != 3) return;
            // Bits 0 to 5 mark flights from the home city to mission city c, and bits 6 to 11 mark
            // flights from city c back home. A mission city Id of 0 sets no bit.
            int cities = 6;
            foreach (var p in w.Players)
            {
                int flags = 0;
                foreach (var plane in p.Planes.Items)
                    foreach (var e in plane.Plan.Entries)
                    {
                        if (e.Kind != FlightKinds.Route) continue;
                        int ri = w.RouteIndexOf(e.ObjectId);
                        if (ri < 0) continue;
                        // RentRoutes is indexed by the world's route index, so a route the world
                        // doesn't know has already been skipped above.
                        var rr = p.RentRoutes[ri];
                        if (!rr.Licensed || rr.Load <= 20) continue;
                        for (int c = 0; c < cities; c++)
                        {
                            int city = w.MissionCityIds[c];
                            if (city == 0) continue;
                            // OR-ing makes repeated flights in the same direction count once.
                            // Example: flights from home to city 0 and from city 2 to home give
                            // flags 1 | 256 = 257 and a count of 2.
                            if (e.From == w.HomeCity && e.To == city) flags |= 1 << c;
                            if (e.From == city && e.To == w.HomeCity) flags |= 1 << (cities + c);
                        }
                    }
                int set = 0;
                for (int i = 0; i < 2 * cities; i++) if ((flags & (1 << i)) != 0) set++;
                p.Counters.ConnectFlags = set;
            }
        }


        // --- live bindings ------------------------

        private sealed class PlayerFuelAccount : IFuelAccount
        {
            public int Kind(World w, Player p) => (int)p.KeroseneKind;
            public bool TankOpen(World w, Player p) => p.TankOpen;
            public int TankContent(World w, Player p) => p.TankContents;
            public double TankPrice(World w, Player p) => p.TankPrice;
            public int BadKerosene(World w, Player p) => p.BadKerosene;
            /// <summary>
            /// Returns the units taken from the player's tank and passes the draw's imputed cost
            /// out through imputedCost.
            /// </summary>
            public int Drain(World w, Player p, int units, string planeName, out long imputedCost)
            {
                var draw = p.DrawTankFuel(units, planeName);
                imputedCost = draw.ImputedCost;
                return draw.FromTank;
            }
        }

        private sealed class PlayerMechanicLevel : IMechanicLevel
        {
            public int Level(World w, Player p) => p.MechMode;
        }

        private sealed class PlayerStrikeStatus : IStrikeStatus
        {
            public bool IsStriking(World w, Player p) => p.StrikeRunning;
        }

        private sealed class WorkerCrewMapping : ICrewMapping
        {
            /// <summary>
            /// MapWorkers(false) runs first; then each plane's pilot and attendant counts and
            /// quality are copied from p.Crew onto the plane.
            /// </summary>
            public void MapCrew(World w, Player p)
            {
                p.MapWorkers(false);
                foreach (var plane in p.Planes.Items)
                {
                    var crew = p.Crew(plane.Id);
                    plane.CrewPilots = crew.Pilots;
                    plane.CrewAttendants = crew.Attendants;
                    plane.PersonalQuality = crew.Quality;
                }
            }

            public CrewState Crew(World w, Player p, Plane plane)
            {
                var crew = p.Crew(plane.Id);
                return new CrewState { Pilots = crew.Pilots, Attendants = crew.Attendants, Quality = crew.Quality };
            }
        }

        private sealed class BodyguardPurchaseRebate : IPurchaseRebate
        {
            public void Apply(World w, Player p, long price) => p.BodyguardRebate(price, false);
        }

        private sealed class FinanceMaintenanceBooking : IMaintenanceBooking
        {
            /// <summary>
            /// The mode argument is dropped, and only extra and planes reach BookMaintenance.
            /// </summary>
            public void Book(World w, Player p, long extra, int planes, int mode) => p.BookMaintenance(extra, planes);
        }

        private sealed class FinanceIncidentEconomics : IIncidentEconomics
        {
            public void QualityIncident(World w, Player p) => p.ApplyBreakdownEconomics();
            public void SeasonalIncident(World w, Player p) => p.ApplySeasonIncidentCost();
        }

        private sealed class SecurityFlagsSabotageState : IFlightSabotageState
        {
            /// <summary>
            /// The press statement and the brochure target are fixed answers here, and only the
            /// security flags come from the player.
            /// </summary>
            public bool PressStatement(World w, Player p) => false;
            public int BrochureTarget(World w, Player p) => -1;
            public int SecurityFlags(World w, Player p) => p.SecurityFlags;
        }
    }
}
