/*
 * Keeps each player's route licences in a RentRoutes array that runs parallel to the world route
 * table, and covers renting, dropping, revoking, eligibility, advice, pricing and daily share
 * bookkeeping. Rank is the shared state: 0 means the licence is not held, and a positive value is
 * the holder's place among the licensees, so Drop and Revoke shift the other players' ranks down
 * to close the gap. DaysLow counts low-share days while a licence is held and days since release
 * once it is not, and IsRentable and Advice read it for the 7-day wait. DailyUpdate calls Revoke
 * after 20 low-share days. Revoke and price changes edit future plane-plan entries and rerun
 * planner or passenger logic on them, and licence changes are announced as RouteLicenceChanged
 * events.
 */
using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Routes
{
    /// <summary>
    /// Route-licence operations: rent, drop, revoke, and the per-day
    /// "does anyone use this route" bookkeeping.
    /// </summary>
    public static class RouteOps
    {
        /// <summary>
        /// Population above which the route advisor treats a city as big.
        /// </summary>
        public const int AdvisorBigCity = 2000000;

        /// <summary>
        /// Default economy ticket price derived from the estimated fuel cost, rounded down to tens.
        /// </summary>
        public static int DefaultTicket(World w, int from, int to)
            => w.FuelCost.Estimate(w, null, from, to, 800, 800) * 3 / 180 * 2 * 2 / 10 * 10;

        /// <summary>
        /// New route licence for both directions.
        /// </summary>
        public static void Rent(World w, Player p, int city1, int city2, int rent)
        {
            // Every table entry matching the city pair in either direction is set, so both
            // directional licences get identical fields.
            for (int i = 0; i < w.RouteTable.Count; i++)
            {
                Route r = w.RouteTable[i];
                if ((r.From == city1 && r.To == city2) || (r.From == city2 && r.To == city1))
                {
                    // The rank is 1 plus the number of players holding this entry, counting out
                    // players and p itself; two holders give rank 3. RentAtOffice overwrites this
                    // rank afterwards.
                    int rank = 1;
                    for (int n = 0; n < w.Players.Length; n++)
                        if (w.Players[n].RentRoutes[i].Rank != 0) rank++;

                    RentRoute rr = p.RentRoutes[i];
                    rr.Rank = rank;
                    rr.Rent = rent;
                    rr.Image = 0;
                    // Flown counters start at 30 rather than 0, so a fresh licence does not look
                    // unused.
                    rr.LastFlown = 30;
                    rr.AvgFlown = 30;
                    rr.Load = 0;
                    rr.DaysWithLoss = 0;
                    // The integer divisions in DefaultTicket truncate at each step. An estimate of
                    // 9000 gives 27000/180=150, then 600, then 60, then 600. An estimate of 1000
                    // gives 16, then 64, then 60.
                    rr.TicketPrice = DefaultTicket(w, city1, city2);
                    // First class defaults to twice the economy price.
                    rr.TicketPriceFC = rr.TicketPrice * 2;
                }
            }
        }

        /// <summary>
        /// Whether a new licence would be accepted now.
        /// </summary>
        public static bool IsRentable(World w, Player p, int routeIndex)
        {
            var table = w.RouteTable;
            RentRoute own = p.RentRoutes[routeIndex];
            if (own.Rank != 0) return false;                   // we already hold it — use drop/revoke
            if (own.DaysLow < 7) return false;                 // revoked card; wait 7 days
            Route route = table[routeIndex];
            // A route that touches the home city qualifies even if no other licence is held.
            if (route.Touches(w.HomeCity)) return true;        // 1st: over HOME

            // Any held route with at least 20 share that shares an endpoint city with the target
            // qualifies. The scan order does not change the result.
            for (int i = table.Count - 1; i >= 0; i--)         // 2nd: existing line with ≥20% share
            {
                if (p.RentRoutes[i].Rank == 0 || p.RentRoutes[i].RouteShare < 20) continue;
                Route r = table[i];
                if (r.From == route.From || r.From == route.To || r.To == route.From || r.To == route.To)
                    return true;
            }
            return false;
        }

        /// <summary>Rank the next applicant gets (1 + highest active rank).</summary>
        public static int NextRank(World w, int routeIndex)
        {
            int rank = 1;
            // This takes the maximum active rank plus one, not a count. Ranks 1 and 3 give 4. Out
            // players and ranks below 1 are ignored.
            foreach (Player r in w.Players)
                if (!r.IsOut && r.RentRoutes[routeIndex].Rank >= rank)
                    rank = r.RentRoutes[routeIndex].Rank + 1;
            return rank;
        }

        /// <summary>
        /// The assistant's triptych.
        /// Returns (message id, paramA, paramB, extra id or -1).
        /// </summary>
        public static (int main, int paramA, int paramB, int extra) Advice(World w, Player p, int routeIndex)
        {
            RentRoute own = p.RentRoutes[routeIndex];
            // This only triggers when the licence is not held and DaysLow is below 7, which
            // follows a Revoke (DaysLow 0) but not a Drop (DaysLow 99).
            if (own.Rank == 0 && own.DaysLow < 7)
                return (8020, 0, 0, -1);                                  // Signed this: waiting

            Route route = w.RouteTable[routeIndex];
            // A city counts as big only when its population is strictly greater than the limit.
            bool big1 = w.City(route.From).Population > AdvisorBigCity;
            bool big2 = w.City(route.To).Population > AdvisorBigCity;
            // With both cities big, the message is 8000 with both cities. With one big, it is 8001
            // naming that city. With neither, it is 8002 naming the destination.
            var main = big1 && big2 ? (8000, route.From, route.To)
                     : big1 ? (8001, route.From, 0)
                     : big2 ? (8001, route.To, 0)
                     : (8002, route.To, 0);
            // With Level 2.0, a Factor above 2.5 gives 8010 and a Factor below 1.7 gives 8011.
            // Anything from 1.7 to 2.5 gives -1.
            int extra = route.Factor > route.Level + 0.5 ? 8010            // more?
                      : route.Factor < route.Level - 0.3 ? 8011 : -1;      // better prices?
            return (main.Item1, main.Item2, main.Item3, extra);
        }

        /// <summary>True if any of the player's flyable planes has this directional
        /// route in its plan (or its reverse, when aircraft return).</summary>
        public static bool InUse(World w, Player p, int routeIndex)
        {
            int reverse = w.ReverseRouteIndex(routeIndex);
            int routeId = w.RouteTable[routeIndex].Id;
            // When the route has no paired direction, int.MinValue is passed as the reverse id.
            int reverseId = reverse >= 0 ? w.RouteTable[reverse].Id : int.MinValue;

            foreach (Plane plane in p.Planes.Items)
                if (plane.Plan.Contains(FlightKinds.Route, routeId, reverseId))
                    return true;
            return false;
        }

        /// <summary>Rent at the ticket office.</summary>
        public static void RentAtOffice(World w, Player p, int routeIndex)
        {
            int reverse = w.ReverseRouteIndex(routeIndex);
            // The rank is computed before Rent marks p as a holder; computed afterwards, p's own
            // new rank would push the result one higher.
            int rank = NextRank(w, reverse >= 0 ? reverse : routeIndex);
            Route route = w.RouteTable[routeIndex];

            Rent(w, p, route.From, route.To, route.Rent);

            // Clearing DaysLow restarts the low-share counter that DailyUpdate uses for
            // revocation.
            p.RentRoutes[routeIndex].DaysLow = 0;
            p.RentRoutes[routeIndex].Rank = rank;
            if (reverse >= 0)                                   // paired route gets the same rank
            {
                p.RentRoutes[reverse].DaysLow = 0;
                p.RentRoutes[reverse].Rank = rank;
            }

            w.Events.Publish(new RouteLicenceChanged { Player = p, RouteIndex = routeIndex, Change = "rented" });
        }

        /// <summary>Drop our own licence.</summary>
        public static void Drop(World w, Player p, int routeIndex)
        {
            int reverse = w.ReverseRouteIndex(routeIndex);

            foreach (Player r in w.Players)
            {
                if (r.IsOut) continue;
                // Ranks are compared against p's rank before it is zeroed, so this loop must run
                // first. With p at rank 2 and others at 1 and 3, only the 3 becomes 2.
                if (r.RentRoutes[routeIndex].Rank > p.RentRoutes[routeIndex].Rank)
                    r.RentRoutes[routeIndex].Rank -= 1;
                if (reverse >= 0 && r.RentRoutes[reverse].Rank > p.RentRoutes[reverse].Rank)
                    r.RentRoutes[reverse].Rank -= 1;
            }

            p.RentRoutes[routeIndex].Rank = 0;
            // 99 puts the licence past IsRentable's 7-day wait at once, and DailyUpdate stops
            // counting there.
            p.RentRoutes[routeIndex].DaysLow = 99;
            if (reverse >= 0)
            {
                p.RentRoutes[reverse].Rank = 0;
                p.RentRoutes[reverse].DaysLow = 99;
            }

            w.Events.Publish(new RouteLicenceChanged { Player = p, RouteIndex = routeIndex, Change = "dropped" });
        }

        /// <summary>
        /// Revoke ours after a loss. When newOwner names a player whose rank on
        /// the route is -1, that player moves into the gap; otherwise the rest
        /// simply shift up. Then the victim's plans drop their future stops on it.
        /// </summary>
        public static void Revoke(World w, Player p, int routeIndex, int newOwner = -1)
        {
            // The shift-up path runs when no new owner is given or the named player is not at rank
            // -1. Only this directional entry is touched, not its reverse.
            if (newOwner == -1 || w.Players[newOwner].RentRoutes[routeIndex].Rank != -1)
            {
                foreach (Player r in w.Players)
                {
                    if (r.IsOut) continue;
                    if (r.RentRoutes[routeIndex].Rank > p.RentRoutes[routeIndex].Rank)
                        r.RentRoutes[routeIndex].Rank -= 1;
                }
            }
            else
            {
                // Move the next guy directly into our spot.
                RentRoute next = w.Players[newOwner].RentRoutes[routeIndex];
                Route route = w.RouteTable[routeIndex];
                // The newcomer inherits p's exact rank, so no other player's rank changes.
                next.Rank = p.RentRoutes[routeIndex].Rank;
                next.DaysLow = 0;
                next.Rent = route.Rent;
                next.Image = 0;
                next.LastFlown = 30;
                next.AvgFlown = 30;
                next.Load = 0;
                next.DaysWithLoss = 0;
                next.TicketPrice = DefaultTicket(w, route.From, route.To);
                next.TicketPriceFC = next.TicketPrice * 2;
            }

            // A DaysLow of 0 starts the 7-day wait that IsRentable and Advice enforce, unlike
            // Drop's 99.
            p.RentRoutes[routeIndex].Rank = 0;
            p.RentRoutes[routeIndex].DaysLow = 0;

            // Drop our own future stops on it from all plane plans.
            int routeId = w.RouteTable[routeIndex].Id;
            int today = w.Clock.Date, hour = w.Clock.Hour;
            // The loop runs over a ToList copy of the planes.
            foreach (Plane pl in p.Planes.ToList())
            {
                FlightEntry[] e = pl.Plan.Entries;
                for (int i = FlightPlan.Size - 1; i >= 0; i--)
                {
                    if (e[i].Kind != FlightKinds.Route || e[i].ObjectId != routeId) continue;
                    // An entry counts as future if it starts on a later date, or today at hour 1
                    // or later. The current hour is not compared here.
                    if (e[i].StartDate > today || (e[i].StartHour >= 1 && e[i].StartDate == today))
                    {
                        // Emptying the first slot moves the plan's start city to that entry's
                        // destination, so the plan still begins where the plane will be.
                        if (i == 0) pl.Plan.StartCity = e[i].To;
                        e[i].Kind = FlightKinds.Empty;
                        // The check, pointer update and gate planning rerun after each removed
                        // entry, so later iterations see the updated plan.
                        FlightPlanner.Check(w, p, pl, true, true);
                        pl.Plan.UpdatePointers(today, hour);
                        GatePlanner.PlanGates(w, p);
                    }
                }
            }

            w.Events.Publish(new RouteLicenceChanged { Player = p, RouteIndex = routeIndex, Change = "revoked" });
        }

        /// <summary>
        /// Daily per-player route bookkeeping: flown-day counters, route share,
        /// and low-share warnings leading to revocation after 20 days.
        /// </summary>
        public static void DailyUpdate(World w, Player p)
        {
            IRouteDemandRule demand = w.Rules.Get<IRouteDemandRule>();
            for (int routeIndex = 0; routeIndex < w.RouteTable.Count; routeIndex++)
            {
                RentRoute rr = p.RentRoutes[routeIndex];
                Route route = w.RouteTable[routeIndex];

                if (rr.Rank != 0)
                {
                    // LastFlown saturates at 99.
                    if (rr.LastFlown < 99) rr.LastFlown++;
                    // This is a 4:1 weighted average, applied only when the option is on. AvgFlown
                    // 30 with LastFlown 31 gives (120+31)/5=30.
                    if (w.Options.FixRouteAvgFlown)
                        rr.AvgFlown = (rr.AvgFlown * 4 + rr.LastFlown) / 5;

                    int potential = demand.Potential(w, route);
                    // The potential is forced to at least 1 so the share division cannot divide by
                    // zero.
                    if (potential <= 0) potential = 1;
                    // This smooths the share toward today's percentage. Share 20 with 50 carried
                    // of potential 200 gives today's 25, then (80+25)/5=21.
                    rr.RouteShare = (rr.RouteShare * 4 + rr.CarriedToday * 100 / potential) / 5;
                    if (rr.RouteShare > 100) rr.RouteShare = 100;
                    rr.CarriedToday = 0;

                    if (rr.RouteShare < 10)
                    {
                        rr.DaysLow++;
                        // Letters go only to humans still in play, and only for the From<To
                        // direction, so a city pair sends one set of letters. Each directional
                        // entry still keeps its own DaysLow.
                        if (p.Owner == PlayerKind.Human && !p.IsOut && route.From < route.To)
                        {
                            // Warnings come on low day 10 and day 15, passing the days left (10,
                            // then 5). Day 20 sends the revocation letter.
                            if (rr.DaysLow == 10)
                                w.Events.Publish(new LetterSent(p, "Lett", 3000,
                                    w.City(route.From).Name, w.City(route.To).Name, rr.RouteShare, 10));
                            if (rr.DaysLow == 15)
                                w.Events.Publish(new LetterSent(p, "Lett", 3000,
                                    w.City(route.From).Name, w.City(route.To).Name, rr.RouteShare, 5));
                            if (rr.DaysLow == 20)
                                w.Events.Publish(new LetterSent(p, "Lett", 3100,
                                    w.City(route.From).Name, w.City(route.To).Name));
                        }
                        // Revocation happens on day 20 for every owner kind, not just humans.
                        // Revoke then resets DaysLow to 0.
                        if (rr.DaysLow == 20)
                            Revoke(w, p, routeIndex);
                    }
                    else
                    {
                        // One day at 10 share or more resets the low streak completely.
                        rr.DaysLow = 0;
                    }
                }
                else if (rr.DaysLow < 99)
                {
                    rr.DaysLow++;      // time since we released it, for the 7-day re-rent wait
                }
            }
        }

        /// <summary>
        /// Set a route's prices. Bounded at 16×/48× the reference.
        /// Only future (unflown) entries are recalculated.
        /// </summary>
        public static void SetPrices(World w, Player p, int routeIndex, int economy, int firstClass)
        {
            Route route = w.RouteTable[routeIndex];
            int reference = w.ReferencePrice(route.From, route.To);
            // Prices are clamped to 0..16× reference for economy and 0..48× for first class. A
            // reference of 200 caps them at 3200 and 9600.
            economy = System.Math.Max(0, System.Math.Min(economy, 16 * reference));
            firstClass = System.Math.Max(0, System.Math.Min(firstClass, 48 * reference));

            RentRoute rr = p.RentRoutes[routeIndex];
            rr.TicketPrice = economy;
            rr.TicketPriceFC = firstClass;
            UpdateEntryPrices(w, p, routeIndex, rr.TicketPrice, rr.TicketPriceFC);

            int reverse = w.ReverseRouteIndex(routeIndex);
            // The paired direction gets the same clamped prices and its own plan-entry update.
            if (reverse >= 0)
            {
                p.RentRoutes[reverse].TicketPrice = economy;
                p.RentRoutes[reverse].TicketPriceFC = firstClass;
                UpdateEntryPrices(w, p, reverse, p.RentRoutes[reverse].TicketPrice, p.RentRoutes[reverse].TicketPriceFC);
            }
        }

        /// <summary>
        /// Economy price for preset row 0..3: ½, 1×, 2×, 4× the reference.
        /// </summary>
        public static int Preset(World w, int routeIndex, int preset)
        {
            Route route = w.RouteTable[routeIndex];
            int reference = w.ReferencePrice(route.From, route.To);
            int price = preset switch
            {
                0 => reference / 2,
                1 => reference,
                2 => reference * 2,
                _ => reference * 4
            };
            // The result rounds down to tens: reference 355 with preset 0 gives 177, then 170. Any
            // preset other than 0–2, negatives included, gives ×4.
            return price / 10 * 10;
        }

        /// <summary>Push new prices to all of the player's future stops.</summary>
        public static void UpdateEntryPrices(World w, Player p, int routeIndex, int economy, int firstClass)
        {
            int routeId = w.RouteTable[routeIndex].Id;
            int today = w.Clock.Date, hour = w.Clock.Hour;
            IRoutePassengerRule passengers = w.Rules.Get<IRoutePassengerRule>();

            foreach (Plane pl in p.Planes.ToList())
            {
                FlightEntry[] e = pl.Plan.Entries;
                for (int i = FlightPlan.Size - 1; i >= 0; i--)
                {
                    // A ref local makes the edits write straight into the plan's entry array.
                    ref FlightEntry entry = ref e[i];
                    if (entry.Kind != FlightKinds.Route || entry.ObjectId != routeId) continue;
                    if (!entry.IsFuture(today, hour)) continue;

                    // Passengers are recalculated only when either price rises, and the new prices
                    // are stored first so the calculation sees them. HoursBefore keeps the low 8
                    // bits of the hours until departure: 2 days and 3 hours ahead gives 51.
                    if (economy > entry.TicketPrice || firstClass > entry.TicketPriceFC)
                    {
                        entry.TicketPrice = economy;
                        entry.TicketPriceFC = firstClass;
                        entry.HoursBefore = ((entry.StartDate - today) * 24 + (entry.StartHour - hour)) & 0xFF;
                        passengers.Calculate(w, p, pl, ref entry);
                    }

                    // Price cuts, or unchanged prices, are written without recalculating
                    // passengers.
                    entry.TicketPrice = economy;
                    entry.TicketPriceFC = firstClass;
                }
            }
        }

        /// <summary>Refresh each route's next-cycle demand.</summary>
        public static void UpdateDemand(World w)
        {
            // Each route's Demand is replaced with whatever the registered demand rule's
            // NextDemand returns.
            IRouteDemandRule rule = w.Rules.Get<IRouteDemandRule>();
            foreach (Route route in w.RouteTable)
                route.Demand = rule.NextDemand(w, route);
        }
    }
}
