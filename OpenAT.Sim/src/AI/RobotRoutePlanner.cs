using System;
using System.Linq;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.AI
{
    /// <summary>Computer managers' route planning (planRoutes): clears stale flight entries, books rescue flights for licensed routes that run low, assigns free planes to the licensed routes with the best demand, turns plain flights on licensed routes into route flights and finally computes ticket prices.</summary>
    public static class RobotRoutePlanner
    {
        /// <summary>Notice hours given with robot route flights.</summary>
        public const int HoursBefore = 50;

        /// <summary>Days ahead after which a plane takes no further route legs in one planning pass.</summary>
        public const int FillDays = 5;

        /// <summary>
        /// Location markers: -1 bars the plane for the rest of this planning, 0 means position not
        /// yet known.
        /// </summary>
        private const int Unusable = -1;
        private const int Unknown = 0;
        /// <summary>
        /// A usage value that no real count reaches; it takes a route out of the demand search.
        /// </summary>
        private const int LegFull = int.MaxValue;

        public static void PlanRoutes(World w, Player p)
        {
            if (!p.IsComputer || p.IsOut) return;
            var st = p.Robot;
            var routes = w.RouteTable;
            var planes = p.Planes.ToList();
            var cfg = w.AI.Options;
            int date = w.Clock.Date;
            int hour = w.Clock.Hour;

            var loc = new int[planes.Count];
            var usage = new int[routes.Count];
            // Future entries of the wipe kind are cleared; route entries count towards their route's usage and set the plane's location; with FixRouteSurveyOrders kind-2 entries set the location too.
            int wipeKind = cfg.FixRouteWipe ? FlightKinds.Route : FlightKinds.Order;
            for (int i = 0; i < planes.Count; i++)
            {
                FlightEntry[] orders = planes[i].Plan.Entries;
                // Entries are walked from the last to the first, so the earliest route entry is
                // the one that sets the location last.
                for (int j = FlightPlan.Size - 1; j >= 0; j--)
                {
                    if (orders[j].Kind == wipeKind && orders[j].StartDate > date)
                        orders[j].Kind = FlightKinds.Empty;
                    if (orders[j].Kind == FlightKinds.Route)
                    {
                        int ri = w.RouteIndexOf(orders[j].ObjectId);
                        if (ri >= 0) usage[ri]++;
                        loc[i] = orders[j].To;
                    }
                    else if (cfg.FixRouteSurveyOrders && orders[j].Kind == FlightKinds.Order)
                    {
                        loc[i] = orders[j].To;
                    }
                }
            }

            // Licensed routes that have run low for 15 days or more get a rescue flight two hours from now, on at most four planes with free entries.
            for (int r = 0; r < routes.Count; r++)
            {
                if (p.RentRoutes[r].Licensed && p.RentRoutes[r].DaysLow >= 15)
                {
                    int moved = 0;
                    for (int i = 0, n = planes.Count; i < n && moved < 4; i++)
                    {
                        Plane plane = planes[i];
                        if (!RobotShortcuts.HasFreeEntries(plane, 1)) continue;
                        int fDate = date;
                        int fHour = hour + 2;
                        // With the option, a rescue hour past midnight moves to the next day
                        // before the booking is made.
                        if (cfg.FixRescueHourWrap && fHour >= 24) { fHour -= 24; fDate++; }
                        bool order = RobotShortcuts.AppendFlight(w, p, plane, FlightKinds.Route, routes[r].Id, fDate, fHour, HoursBefore, false);
                        if (!cfg.FixRescueHourWrap && i < FlightPlan.Size)
                        {
                            ref FlightEntry e = ref plane.Plan.Entries[i];
                            while (e.StartHour >= 24) { e.StartHour -= 24; e.StartDate++; }
                        }
                        // A failed booking bars the plane so the fill loop below does not reuse
                        // it.
                        loc[i] = order ? routes[r].To : Unusable;
                        if (order) moved++;
                    }
                }
            }

            GatePlanner.PlanGates(w, p);

            // Longest licensed route in kilometres, cleared once any plane's range covers it.
            st.NeedsBiggerPlane = 0;
            for (int r = 0; r < routes.Count; r++)
                if (p.RentRoutes[r].Licensed)
                    st.NeedsBiggerPlane = Math.Max(st.NeedsBiggerPlane, w.Distance(routes[r].From, routes[r].To) / 1000);
            foreach (Plane plane in planes)
                if (plane.Range >= st.NeedsBiggerPlane) st.NeedsBiggerPlane = 0;

            // At most 10000 passes: each pass takes the licensed, not yet full route with the best demand per booked leg (ties keep the lower route number) and gives it to a plane with unknown location or else the one closest to the leg start whose range covers the leg.
            int passes = 10000;
            while (true)
            {
                bool any = false;
                int pick = -1;
                for (int r = 0; r < routes.Count; r++)
                {
                    if (p.RentRoutes[r].Licensed && usage[r] != LegFull)
                    {
                        if (pick == -1) { pick = r; continue; }
                        // Demand per booked leg: a demand of 900 with 2 legs booked scores 900/3 =
                        // 300.
                        long score = routes[r].Demand / (usage[r] + 1);
                        // Without the option the current best is divided by the candidate's usage,
                        // not its own.
                        long best = cfg.FixDemandComparison ? routes[pick].Demand / (usage[pick] + 1) : routes[pick].Demand / (usage[r] + 1);
                        if (score > best) pick = r;
                    }
                }
                if (pick == -1) break;
                Route leg = routes[pick];
                int legKm = w.Distance(leg.From, leg.To);

                int chosen = -1;
                int chosenKm = 0;
                for (int i = 0; i < planes.Count; i++)
                {
                    if (loc[i] != Unusable && legKm <= planes[i].Range * 1000)
                    {
                        // A plane of unknown position is taken at once, with zero transfer, but a
                        // later known plane with a shorter transfer can still replace it.
                        if (loc[i] == Unknown)
                        {
                            chosen = i;
                            chosenKm = 0;
                        }
                        else
                        {
                            int transfer = w.Distance(loc[i], leg.From);
                            if (chosen == -1 || transfer < chosenKm)
                            {
                                chosen = i;
                                chosenKm = transfer;
                            }
                        }
                    }
                }
                if (chosen == -1)
                {
                    // No plane can take the leg: with FixRouteWipe the leg is pinned and the fill goes on, otherwise it stops.
                    if (cfg.FixRouteWipe) { usage[pick] = LegFull; any = true; }
                }
                else
                {
                    Plane eligible = planes[chosen];
                    if (!RobotShortcuts.HasFreeEntries(eligible, 1))
                    {
                        // No free entries: the leg is pinned and the fill stops.
                        usage[pick] = LegFull;
                    }
                    else
                    {
                        // The leg is booked two hours from now; a failed booking makes the plane unusable for this planning.
                        bool ordered = RobotShortcuts.AppendFlight(w, p, eligible, FlightKinds.Route, leg.Id, date, hour + 2, HoursBefore, false);
                        loc[chosen] = ordered ? leg.To : Unusable;
                        // Only with FixDemandComparison does a booking add to usage; otherwise the
                        // same route keeps its score on later passes.
                        if (cfg.FixDemandComparison && ordered) usage[pick]++;
                        any = true;
                        // A plane booked FillDays ahead takes no more legs in this planning.
                        foreach (FlightEntry o in eligible.Plan.Entries)
                        {
                            if (o.Kind != FlightKinds.Empty && o.LandDate >= date + FillDays)
                            {
                                loc[chosen] = Unusable;
                                break;
                            }
                        }
                    }
                }

                if (!any) break;
                // The pass limit keeps the fill bounded even when every pass still makes progress.
                int next = passes - 1;
                passes = next;
                if (next <= 0) break;
            }

            GatePlanner.PlanGates(w, p);

            // Plain flights that match a licensed route become route flights with the route's ticket prices and the passenger rule applied.
            IRoutePassengerRule rule = w.Rules.Get<IRoutePassengerRule>();
            foreach (Plane plane in planes)
            {
                FlightEntry[] orders = plane.Plan.Entries;
                for (int j = 0; j < FlightPlan.Size; j++)
                {
                    // Kind 3 marks a plain flight; every licensed route with the same endpoints
                    // rewrites it, so the last matching route wins.
                    if (orders[j].Kind == FlightKinds.Transit)
                    {
                        for (int r = 0; r < routes.Count; r++)
                        {
                            if (p.RentRoutes[r].Licensed && routes[r].From == orders[j].From && routes[r].To == orders[j].To)
                            {
                                orders[j].Kind = FlightKinds.Route;
                                orders[j].ObjectId = routes[r].Id;
                                orders[j].Okay = 0;
                                orders[j].HoursBefore = HoursBefore;
                                orders[j].TicketPrice = p.RentRoutes[r].TicketPrice;
                                orders[j].TicketPriceFC = p.RentRoutes[r].TicketPriceFC;
                                rule.Calculate(w, p, plane, ref orders[j]);
                                // Reset after the passenger rule has run, so whatever that rule
                                // sets in this field does not carry over.
                                orders[j].PArrived = 0;
                            }
                        }
                    }
                }
            }

            PriceLegs(w, p);
        }

        /// <summary>Computer managers' ticket prices for all licensed routes: a base price from the fuel estimate; with competitors, undercutting them and disliked rivals, floors depending on cash, and giving up the route after more than ten losing days.</summary>
        public static void PriceLegs(World w, Player p)
        {
            var routes = w.RouteTable;
            var cfg = w.AI.Options;
            var features = w.Rules.Get<IRobotFeatures>();
            for (int i = 0; i < routes.Count; i++)
            {
                RentRoute own = p.RentRoutes[i];
                if (!own.Licensed) continue;
                Route route = routes[i];

                int competitors = 0;
                foreach (Player o in w.Players)
                    if (!o.IsOut && o.RentRoutes[i].Licensed)
                        if ((cfg.FixCompetitorCount ? o.RentRoutes[i].LastFlown : own.LastFlown) < 5)
                            competitors++;

                // A fuel estimate for an 800-seat load scaled by 3/180; for an estimate of 60000
                // this gives 1000.
                int extra = w.FuelCost.Estimate(w, null, route.From, route.To, 800, 800) * 3 / 180;
                // Twice the cost share times 3, rounded down to tens: 1000 gives 6000.
                own.TicketPrice = extra * 2 * 3 / 10 * 10;
                own.TicketPriceFC = own.TicketPrice * 2;
                if (competitors > 1)
                {
                    foreach (Player o in w.Players)
                    {
                        if (!o.IsOut && o.RentRoutes[i].Licensed)
                        {
                            if ((cfg.FixCompetitorCount ? o.RentRoutes[i].LastFlown : own.LastFlown) < 5)
                            {
                                RentRoute co = o.RentRoutes[i];
                                // A competitor's price counts here at twice its value, so this cap
                                // only bites when the own price is more than double theirs.
                                own.TicketPrice = Math.Min(own.TicketPrice, co.TicketPrice * 2 / 10 * 10);
                                own.TicketPriceFC = Math.Min(own.TicketPriceFC, co.TicketPriceFC * 2 / 10 * 10);
                            }
                        }
                    }
                    foreach (Player o in w.Players)
                    {
                        if (!o.IsOut && o.RentRoutes[i].Licensed && p.Sympathy[o.Index] < -40)
                        {
                            if ((cfg.FixCompetitorCount ? o.RentRoutes[i].LastFlown : own.LastFlown) < 5)
                            {
                                RentRoute co = o.RentRoutes[i];
                                // Disliked rivals with sympathy below -40 are undercut by 10 below
                                // their price rounded down to tens.
                                own.TicketPrice = Math.Min(own.TicketPrice, co.TicketPrice / 10 * 10 - 10);
                                own.TicketPriceFC = Math.Min(own.TicketPriceFC, co.TicketPriceFC / 10 * 10 - 10);
                            }
                        }
                    }
                    // The cash floors raise the price step by step: half the cost share, the full
                    // share under 100000, double when the player is in debt.
                    own.TicketPrice = Math.Max(own.TicketPrice, extra / 2 / 10 * 10);
                    own.TicketPriceFC = Math.Max(own.TicketPriceFC, extra / 2 / 10 * 10 * 2);
                    if (p.Money < 100000)
                    {
                        own.TicketPrice = Math.Max(own.TicketPrice, extra / 10 * 10);
                        own.TicketPriceFC = Math.Max(own.TicketPriceFC, extra / 10 * 10 * 2);
                    }
                    if (p.Money < 0)
                    {
                        own.TicketPrice = Math.Max(own.TicketPrice, extra * 2 / 10 * 10);
                        own.TicketPriceFC = Math.Max(own.TicketPriceFC, extra * 2 / 10 * 10 * 2);
                    }
                    // A price below the cost share counts as a losing day; without FixRouteLossTest every day counts as one.
                    if (cfg.FixRouteLossTest ? own.TicketPrice < extra / 10 * 10 : true) own.DaysWithLoss++;
                    else own.DaysWithLoss--;
                    // Giving up moves every higher-ranked holder down one place and marks the
                    // route as low for 99 days.
                    if (own.DaysWithLoss > 10 && !features.Has(w, RobotFeature.NeverGiveRouteUp))
                    {
                        foreach (Player o in w.Players)
                        {
                            if (!o.IsOut && o.RentRoutes[i].Rank > own.Rank)
                                o.RentRoutes[i].Rank--;
                        }
                        own.Rank = 0;
                        own.DaysLow = 99;
                        w.Events.Publish(new RouteLicenceChanged { Player = p, RouteIndex = i, Change = "robot-gave-up" });
                    }
                }
            }
        }
    }
}
