/*
 * Exposes a player's planes, rented gates, branches and route licences to the finance side as
 * snapshots, rent items and counts, reads and clamps route images, and carries out the two
 * operational outcomes of a takeover: moving a target's operations into an acquirer's, or
 * liquidating them for salvage. Route licences are ranked per route across players, and rank 0
 * means not held. Whenever a holder's licence goes away, each other holder ranked behind it moves
 * up one, which closes the gap. AbsorbOperations moves planes, gates, routes and branches first
 * and only then remaps crew and re-checks each acquirer plane's plan.
 */
using System.Collections.Generic;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet
{
    /// <summary>Gives the finance side access to the fleet and operations
    /// data without the finance code referencing them. Alliance deals move
    /// planes, gate leases and route/branch rights all in one go.</summary>
    public sealed class FleetOperationsBridge : IOperationsBridge, IRule
    {
        /// <summary>
        /// Builds one snapshot per plane in the fleet. The next-landing fields come from the plan
        /// entry at NextFlight. Equipment slot 1 has no snapshot field, and a plane counts as
        /// designed when its TypeId is -1.
        /// </summary>
        public IReadOnlyList<PlaneSnapshot> Planes(World w, Player p)
        {
            var snaps = new List<PlaneSnapshot>();
            foreach (var pl in p.Planes.Items)
            {
                // Both stay -1 when the plan has no pending flight, that is when NextFlight is
                // negative.
                int nextHour = -1, nextDate = -1;
                if (pl.Plan.NextFlight >= 0)
                {
                    var e = pl.Plan.Entries[pl.Plan.NextFlight];
                    nextHour = e.LandHour;
                    nextDate = e.LandDate;
                }
                snaps.Add(new PlaneSnapshot
                {
                    Id = pl.Id,
                    Name = pl.Name,
                    Condition = pl.Condition,
                    Value = pl.MarketValue,
                    RequiredPilots = pl.Pilots,
                    RequiredAttendants = pl.Attendants,
                    MaxAttendants = pl.MaxAttendants,
                    StandingAtCity = PlaneLocation.IsOnGround(pl.Location),
                    NextLandingHour = nextHour,
                    NextLandingDate = nextDate,
                    IsDesigned = pl.TypeId == -1,
                    Seats = pl.Seats,
                    FuelUse = pl.Burn,
                    Speed = pl.Speed,
                    SeatLevel = pl.Equipment[0],
                    TrayLevel = pl.Equipment[2],
                    DecorLevel = pl.Equipment[3],
                    EngineLevel = pl.Equipment[4],
                    TyreLevel = pl.Equipment[5],
                    ElectronicsLevel = pl.Equipment[6],
                    SafetyLevel = pl.Equipment[7],
                });
            }
            return snaps;
        }

        /// <summary>
        /// Produces one rent item for each used gate among the first 30 gate slots, each ranked
        /// branch city and each ranked route. Each category carries its own fixed code (2050, 2051
        /// or 2052). A player holding nothing gets an empty list.
        /// </summary>
        public IReadOnlyList<RentItem> Rents(World w, Player p)
        {
            var rents = new List<RentItem>();
            for (int g = 0; g < 30; g++)
                if (p.Gates.Gates[g].Used)
                    rents.Add(new RentItem(2050, p.Gates.Gates[g].Rent));
            for (int c = 0; c < p.RentCities.Length; c++)
                if (p.RentCities[c].Rank != 0)
                    rents.Add(new RentItem(2051, p.RentCities[c].Rent));
            for (int r = 0; r < p.RentRoutes.Length; r++)
                if (p.RentRoutes[r].Rank != 0)
                    rents.Add(new RentItem(2052, p.RentRoutes[r].Rent));
            return rents;
        }

        public int BranchCount(World w, Player p)
        {
            int n = 0;
            // A branch is any rent-city entry with a non-zero rank.
            foreach (var rc in p.RentCities) if (rc.Rank != 0) n++;
            return n;
        }

        public int RouteCount(World w, Player p)
        {
            // Read straight from the player's counter rather than counted from RentRoutes.
            return p.LicensedRouteCount;
        }

        public IReadOnlyList<int> RentedRouteIds(World w, Player p)
        {
            var ids = new List<int>();
            // RentRoutes is indexed in parallel with w.RouteTable, so index i maps to that table's
            // route id.
            for (int i = 0; i < p.RentRoutes.Length; i++)
                if (p.RentRoutes[i].Rank != 0) ids.Add(w.RouteTable[i].Id);
            return ids;
        }

        public int GetRouteImage(World w, Player p, int routeId)
        {
            int ri = w.RouteIndexOf(routeId);
            // An unknown route id and a route the player doesn't hold both give 0, the same as a
            // real image of 0.
            if (ri < 0 || p.RentRoutes[ri].Rank == 0) return 0;
            return p.RentRoutes[ri].Image;
        }

        public void SetRouteImage(World w, Player p, int routeId, int image)
        {
            int ri = w.RouteIndexOf(routeId);
            if (ri < 0 || p.RentRoutes[ri].Rank == 0) return;
            // Unknown or unheld routes are ignored silently; otherwise the value is clamped to
            // 0..100, so 130 becomes 100 and -5 becomes 0.
            p.RentRoutes[ri].Image = image < 0 ? 0 : (image > 100 ? 100 : image);
        }

        public void AbsorbOperations(World w, Player acquirer, Player target)
        {
            // Every plane changes hands with an emptied plan and is placed at
            // the home city.
            foreach (var pl in target.Planes.ToList())
            {
                target.Planes.Remove(pl.Id);
                // Every plan slot is emptied and both plan pointers are set to -1, so no flight
                // from the target's schedule carries over.
                for (int i = 0; i < FlightPlan.Size; i++) pl.Plan.Entries[i] = FlightEntry.Empty;
                pl.Plan.StartCity = w.HomeCity;
                pl.Plan.NextFlight = pl.Plan.NextStart = -1;
                pl.Location = w.HomeCity;
                acquirer.Planes.Add(pl);
            }
            // Sorted once, after every moved plane has been added.
            PlaneMarket.SortFleet(acquirer);

            // The acquirer rents each gate the target used, with the same gate number and rent,
            // before the target's gates are cleared.
            for (int g = 0; g < 30; g++)
                if (target.Gates.Gates[g].Used)
                    acquirer.Gates.Rent(target.Gates.Gates[g].Number, target.Gates.Gates[g].Rent);
            target.Gates.Clear();

            for (int r = 0; r < w.RouteTable.Count; r++)
            {
                var tgt = target.RentRoutes[r];
                var acq = acquirer.RentRoutes[r];
                if (tgt.Rank == 0) continue;
                // With no licence of its own, the acquirer copies the target's whole licence and
                // starts DaysLow afresh at 0.
                if (acq.Rank == 0)
                {
                    acq.Rank = tgt.Rank;
                    acq.Rent = tgt.Rent;
                    acq.TicketPrice = tgt.TicketPrice;
                    acq.TicketPriceFC = tgt.TicketPriceFC;
                    acq.Image = tgt.Image;
                    acq.LastFlown = tgt.LastFlown;
                    acq.AvgFlown = tgt.AvgFlown;
                    acq.DaysLow = 0;
                }
                else if (tgt.Rank < acq.Rank)
                {
                    // The target's better-ranked licence takes over; the
                    // acquirer's old slot closes up.
                    int oldRank = acq.Rank;
                    // The acquirer takes the target's better rank and the target's slot is reused.
                    // Only third parties behind the acquirer's old rank move up. Example: acquirer
                    // 3, target 1 and another player at 4 leave the acquirer at 1 and the other
                    // player at 3.
                    acq.Rank = tgt.Rank;
                    foreach (var p2 in w.Players)
                        if (p2 != acquirer && p2 != target && p2.RentRoutes[r].Rank > oldRank)
                            p2.RentRoutes[r].Rank--;
                }
                else
                {
                    // Its slot closes up like any destroyed operation's.
                    int oldRank = tgt.Rank;
                    // The target's licence is simply dropped, and everyone behind it moves up, the
                    // acquirer included. Example: target 2, acquirer 1 and a third player at 3
                    // leave the third player at 2.
                    foreach (var p2 in w.Players)
                        if (p2 != target && p2.RentRoutes[r].Rank > oldRank)
                            p2.RentRoutes[r].Rank--;
                }
                // The target loses the licence in every branch of the choice above.
                tgt.Rank = 0;
            }

            for (int c = 0; c < target.RentCities.Length; c++)
            {
                var tgt = target.RentCities[c];
                if (tgt.Rank == 0) continue;
                // The acquirer takes the target's whole city entry when it has none or the
                // target's rank is lower. Otherwise it keeps its own entry, and the target's is
                // reset either way.
                if (acquirer.RentCities[c].Rank == 0 || tgt.Rank < acquirer.RentCities[c].Rank)
                    acquirer.RentCities[c] = tgt;
                target.RentCities[c] = default;
            }

            // Crew mapping and the plan checks run last, so they see the full merged fleet.
            w.Rules.Get<ICrewMapping>().MapCrew(w, acquirer);
            foreach (var pl in acquirer.Planes.Items)
                FlightPlanner.Check(w, acquirer, pl, true, true);
        }

        /// <summary>
        /// Returns the summed market value of every removed plane as a long. Gates, route licences,
        /// with the same rank shift for the other holders, branch cities, contracts and freight are
        /// all cleared.
        /// </summary>
        public long LiquidateOperations(World w, Player target)
        {
            long salvage = 0;
            // Iterates a list copy so that removing planes doesn't disturb the enumeration.
            foreach (var pl in target.Planes.ToList())
            {
                salvage += pl.MarketValue;
                target.Planes.Remove(pl.Id);
            }
            target.Gates.Clear();
            for (int r = 0; r < w.RouteTable.Count; r++)
            {
                if (target.RentRoutes[r].Rank == 0) continue;
                int oldRank = target.RentRoutes[r].Rank;
                foreach (var p2 in w.Players)
                    if (p2 != target && p2.RentRoutes[r].Rank > oldRank)
                        p2.RentRoutes[r].Rank--;
                target.RentRoutes[r].Rank = 0;
            }
            for (int c = 0; c < target.RentCities.Length; c++)
                target.RentCities[c] = default;
            target.Contracts.Clear();
            target.Freights.Clear();
            return salvage;
        }
    }
}
