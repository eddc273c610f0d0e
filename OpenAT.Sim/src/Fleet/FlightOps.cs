/*
 * Runs the hour and minute flight cycle for every player's planes. Hourly counts down problem
 * timers, recalculates route passengers and delays departures that cannot go. Departures and
 * Landings act on the entry at the plan's NextFlight pointer, and HomeAirportStep moves planes at
 * the home city through the landing roll, gate and taxiing phases, keyed on Location and
 * PhaseStartMinute. BookFlight settles an entry's money, counters, route loads and image at
 * takeoff, called either straight from Departures or after taxiing. Incidents, Breakdowns and
 * ApplyRefits apply random or pending changes to planes, while EstimateResult and PendingRefitCost
 * compute figures without changing state.
 */
using System;
using System.Linq;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Fleet;

/// <summary>
/// The hourly departure / landing / incident / breakdown / refit runs
/// and the booking that settles a departed entry.
/// </summary>
public static class FlightOps
{
    /// <summary>
    /// Size of a passenger group in satisfaction rolls. The same value also serves as the plane
    /// condition below which a flight is delayed, the hours an empty order flight takes off a
    /// stranded plane's problem, and the extra breakdown hours.
    /// </summary>
    public const int CustomersPerPerson = 15;

    /// <summary>Food cost per passenger by food level 0..2.</summary>
    public static int FoodCost(int level) => Equip.Costs[1][Math.Max(0, Math.Min(2, level))];

    /// <summary>
    /// A negative NextFlight means the plan has no current entry. Current indexes Entries directly,
    /// so it may only be used after this check.
    /// </summary>
    private static bool HasEntry(Plane plane) => plane.Plan.NextFlight >= 0;
    /// <summary>
    /// Returning by reference lets callers change the stored entry in the plan rather than a local
    /// value.
    /// </summary>
    private static ref FlightEntry Current(Plane plane) => ref plane.Plan.Entries[plane.Plan.NextFlight];

    // --- shared booking -------------------------------------------------

    /// <summary>Settle one entry at takeoff — fuel, passengers,
    /// ticket/contract/sightseeing income, flight counters, route books.</summary>
    public static void BookFlight(World w, Player p, Plane plane, int index)
    {
        // The entry is held by reference, so the counts the passenger rule writes below land in
        // the plan itself, and the FlightBooked event carries those same values.
        ref FlightEntry e = ref plane.Plan.Entries[index];
        IFlightFuelCost fuel = w.FuelCost;
        IFuelAccount comp = w.Rules.Get<IFuelAccount>();    // company fuel account
        // The bad-kerosene factor is used only at the end, as an input to the wear rule.
        int bad = fuel.BadKeroseneFactor(w, p);

        // Only player-owned route flights raise RouteUsage. The first such flight takes it from 0
        // to 2, and each later flight adds 1.
        if (p.Owner == Owner.Player && e.Kind == FlightKinds.Route)
        {
            p.RouteUsage++;
            if (p.RouteUsage == 1) p.RouteUsage++;
        }

        // Passengers are recalculated at takeoff, so everything below uses the counts fixed here
        // rather than those from the last hourly pass.
        w.Rules.Get<IRoutePassengerRule>().Calculate(w, p, plane, ref e);
        int pass = e.Passengers, fc = e.PassengersFC;

        // Load is a running average in percent of seats. The first flight sets it, and each later
        // flight halves the gap; e.g. Load 80 and 60 passengers of 100 seats gives (80+60)/2 = 70.
        // A plane with no seats in a class stays at 0, which avoids dividing by zero.
        if (plane.MaxPassengers > 0)
            plane.Load = plane.Load == 0
                ? pass * 100 / plane.MaxPassengers
                : (plane.Load + pass * 100 / plane.MaxPassengers) / 2;
        else
            plane.Load = 0;

        if (plane.MaxPassengersFC > 0)
            plane.LoadFC = plane.LoadFC == 0
                ? fc * 100 / plane.MaxPassengersFC
                : (plane.LoadFC + fc * 100 / plane.MaxPassengersFC) / 2;
        else
            plane.LoadFC = 0;

        // Distance is in metres and both conversions truncate. Dividing by 1000 gives kilometres
        // for the plane and dividing by 1609 gives miles for the counters, so a 1500 m leg adds 1
        // km and 0 miles.
        int distance = w.Distance(e.From, e.To);
        plane.Kilometers += distance / 1000;
        plane.TotalPassengers += pass;
        p.FlightCounters.Miles += distance / 1609;

        long income = 0, fuelCost = 0;
        long foodCost = 0;
        int freightTons = 0;
        bool freightFree = false;
        // Each lookup runs only for its own kind, so at most one of contract and freight is
        // non-null.
        Contract? contract = e.Kind == FlightKinds.Order ? p.Contracts.Find(e.ObjectId) : null;
        FreightContract? freight = e.Kind == FlightKinds.Freight ? p.Freights.Find(e.ObjectId) : null;

        // Fuel is priced once here, and each of the three branches below assigns this same amount
        // to fuelCost.
        long bookedFuel = fuel.Booking(w, p, e.From, e.To, plane.Burn, plane.Speed);

        // Only the order leg with Okay 0 falls through to Income and earns the premium. Order legs
        // with any other Okay value book fuel alone.
        if (e.Kind == FlightKinds.Order && e.Okay != 0)
        {
            fuelCost = bookedFuel;      // no income for an order leg that is not the first
        }
        else if (e.Kind == FlightKinds.Freight)
        {
            fuelCost = bookedFuel;      // freight legs always cost their fuel
            // Capacity is a tenth of the seats. E.g. 150 seats carry 15 tons, so a contract with
            // 40 tons left needs three legs, and only the leg that empties it pays the whole
            // premium. A contract already at 0 tons books fuel and no tons.
            if (freight != null && freight.TonsLeft > 0)
            {
                int capacity = plane.Seats / 10;
                freightTons = Math.Min(freight.TonsLeft, capacity);
                p.FlightCounters.Freight += freightTons;
                // Tons from a premium-free contract are counted separately and flagged for the
                // event.
                if (freight.Premium == 0) { p.FlightCounters.FreightFree += freightTons; freightFree = true; }
                freight.TonsLeft -= capacity;
                if (freight.TonsLeft <= 0) { freight.TonsLeft = 0; income = freight.Premium; }
            }
        }
        else
        {
            // Route and transit entries, the first order leg and any other kind get their income
            // from Income.
            income = Income(w, p, plane, ref e, contract);
            fuelCost = bookedFuel;
        }

        // Food is charged per passenger at the cabin level in Equipment slot 1 and merged into the
        // fuel cost. Kerosene and the plane balance therefore include it, and the event splits it
        // out again.
        if (e.IsPassengerFlight)
            foodCost = (long)pass * FoodCost(plane.Equipment[1]);
        fuelCost += foodCost;

        // Economy passengers are added to today's count of the flown route. The return route, the
        // last table entry with the cities swapped, receives economy and first-class passengers
        // together.
        if (e.Kind == FlightKinds.Route)
        {
            int idx = w.RouteIndexOf(e.ObjectId);
            if (idx >= 0)
            {
                p.RentRoutes[idx].CarriedToday += pass;
                Route r = w.RouteTable[idx];
                for (int j = w.RouteTable.Count - 1; j >= 0; j--)
                    if (w.RouteTable[j].From == r.To && w.RouteTable[j].To == r.From)
                    {
                        p.RentRoutes[j].CarriedToday += pass + fc;
                        break;
                    }
            }
        }

        // Tickets are credited only for route flights and Orders only for order flights. The plane
        // balance receives the income of every kind.
        p.Today.Kerosene += fuelCost;
        plane.Balances[0] -= fuelCost;
        if (e.Kind == FlightKinds.Route) p.Today.Tickets += income;

        bool contractCounted = false;
        if (e.Kind == FlightKinds.Order)
        {
            p.Today.Orders += income;
            p.FlightCounters.Contracts++;
            contractCounted = true;
        }

        plane.Balances[0] += income;
        long saldo = income - fuelCost;
        // The bonus pool covers up to a tenth of the result, capped at the pool.
        long bonus = Math.Min(p.Bonus, Math.Abs(saldo) / 10);
        saldo += bonus;
        // With the deduction option set, the pool loses exactly the bonus applied. Otherwise the
        // deduction is recomputed from the already raised saldo. E.g. saldo -5000 with 1000 in the
        // pool gives a bonus of 500 and a saldo of -4500, but only 450 is deducted.
        long bonusSpent = w.Options.FixHiddenBonusDeduction ? bonus : Math.Min(p.Bonus, Math.Abs(saldo) / 10);
        p.Bonus -= bonusSpent;

        // Every non-transit leg sets the cabin to match its kind: freight needs the seats removed,
        // and other kinds need them in. Each switch books a fixed charge of 15000.
        if (e.Kind != FlightKinds.Transit)
        {
            bool freightSeats = e.Kind == FlightKinds.Freight;
            if (plane.SeatsRemoved != freightSeats)
            {
                plane.SeatsRemoved = freightSeats;
                p.Book(-15000, 2111, plane.Name);
            }
        }

        // The booking account is offset by the entry kind, so each kind is booked on its own line.
        p.Book(saldo, 2099 + e.Kind, ContractUsage.CityPair(w, e.From, e.To));
        p.Profit += saldo;

        bool orderFlightCounted = false;
        long tankCostPortion = 0;
        int tankUnits = 0;
        // When the company tank is open, the leg's fuel units are drained from it. The drained
        // cost portion is taken from the plane balance on top of the fuel already booked.
        if (comp.TankOpen(w, p))
        {
            int units = fuel.FuelUnits(distance, plane.Burn, plane.Speed);
            tankUnits = comp.Drain(w, p, units, plane.Name, out tankCostPortion);
            plane.Balances[0] -= tankCostPortion;
        }

        // LastFlown is reset on every flight of the route.
        if (e.Kind == FlightKinds.Route)
        {
            int idx = w.RouteIndexOf(e.ObjectId);
            if (idx >= 0)
            {
                RentRoute rr = p.RentRoutes[idx];
                rr.LastFlown = 0;
                // The first scheduled flight of an airline is announced once;
                // the airlines that flew before are counted first.
                if (!p.HasFlownRoutes)
                {
                    int airlinesBefore = 0;
                    foreach (Player q in w.Players) if (q.HasFlownRoutes) airlinesBefore++;
                    w.Events.Publish(new FirstRouteFlight { Player = p, AirlinesBefore = airlinesBefore });
                    p.HasFlownRoutes = true;
                }

                // Route loads average more slowly than the plane's: three parts old value to one
                // part new. E.g. 80 and 40 passengers of 100 seats gives (240+40)/4 = 70.
                if (plane.MaxPassengers > 0)
                    rr.Load = rr.Load == 0
                        ? pass * 100 / plane.MaxPassengers
                        : (rr.Load * 3 + pass * 100 / plane.MaxPassengers) / 4;
                else
                    rr.Load = 0;

                if (plane.MaxPassengersFC > 0)
                    rr.LoadFC = rr.LoadFC == 0
                        ? fc * 100 / plane.MaxPassengersFC
                        : (rr.LoadFC * 3 + fc * 100 / plane.MaxPassengersFC) / 4;
                else
                    rr.LoadFC = 0;

                // Demand falls only by the economy passengers and is floored at 0. The route image
                // rises by 1 per flight, up to 100.
                Route r = w.RouteTable[idx];
                r.Demand = Math.Max(0, r.Demand - pass);
                if (rr.Image < 100) rr.Image++;
            }
        }
        else if (e.Kind == FlightKinds.Order && contract != null)
        {
            // An order leg with Okay 0 or 1 clears the contract's InPlan. Any other Okay value
            // only sends an advice.
            if (e.Okay == 0 || e.Okay == 1) contract.InPlan = -1;
            else w.Advise(p, 2313, plane.Name);
            // The order-flight quota is counted only at difficulty 19. At any other difficulty
            // OrderFlightCounted stays false.
            if (w.Difficulty == 19) orderFlightCounted = CountOrderFlight(w, p, contract);
        }

        // Image effects and the passenger counter apply only to passenger flights.
        if (e.IsPassengerFlight)
            ImageEffects(w, p, plane, ref e);

        if (e.IsPassengerFlight) p.FlightCounters.Passengers += pass;

        // Condition is replaced by the wear rule's result only after image effects, so those
        // effects still see the condition from before this flight.
        plane.Condition = w.Rules.Get<IPlaneWearRule>().ApplyWear(w, p, plane, distance, bad);

        // FuelCost in the event excludes food, which is reported on its own. TouchesHome is set
        // for passenger legs that start or end at the home city.
        w.Events.Publish(new FlightBooked
        {
            Player = p, Plane = plane, Entry = e,
            Kind = e.Kind, DistanceM = distance,
            Income = income, FuelCost = fuelCost - foodCost, FoodCost = foodCost, TankCost = tankCostPortion,
            TankUnitsUsed = tankUnits,
            Saldo = saldo,
            BonusPaid = bonus,
            Passengers = pass, PassengersFC = fc,
            TouchesHome = e.IsPassengerFlight && (e.From == w.HomeCity || e.To == w.HomeCity),
            FreightTons = freightTons, FreightFree = freightFree,
            ContractCounted = contractCounted, OrderFlightCounted = orderFlightCounted,
        });
    }

    /// <summary>Income of one entry at takeoff.</summary>
    public static long Income(World w, Player p, Plane plane, ref FlightEntry e,
                              Contract? contract)
        => e.Kind switch
        {
            FlightKinds.Route => (long)e.TicketPrice * e.Passengers + (long)e.TicketPriceFC * e.PassengersFC,
            FlightKinds.Order => contract?.Premium ?? 0,
            FlightKinds.Transit =>
                (long)plane.Seats * w.Distance(e.From, e.To) / 1000
                / 40,
            FlightKinds.Freight => p.Freights.Find(e.ObjectId)?.Premium ?? 0,
            _ => 0,
        };

    /// <summary>One entry's income estimate, for the takeoff prompt and the
    /// performance window: the ticket/premium revenue and the fuel+food cost,
    /// with none of the booking's side effects.</summary>
    public static void EstimateResult(World w, Player p, Plane? plane, in FlightEntry e,
                                      out long income, out long cost)
    {
        // Both outputs start at 0, so an empty entry or a missing plane returns zero income and
        // zero cost.
        income = cost = 0;
        if (e.Kind == FlightKinds.Empty || plane == null) return;
        // Estimate is used instead of Booking, so nothing is charged.
        cost = w.FuelCost.Estimate(w, p, e.From, e.To, plane.Burn, plane.Speed);

        if (e.IsPassengerFlight) cost += (long)e.Passengers * FoodCost(plane.Equipment[1]);
        switch (e.Kind)
        {
            case FlightKinds.Route:
                income = (long)e.TicketPrice * e.Passengers + (long)e.TicketPriceFC * e.PassengersFC;
                break;
            case FlightKinds.Order:
                // As in BookFlight, only the order leg with Okay 0 shows the premium.
                income = e.Okay == 0 ? p.Contracts.Find(e.ObjectId)?.Premium ?? 0 : 0;
                break;
            // The leg's Passengers value, clamped to between 0 and a tenth of the seats, is taken
            // as tons, and the premium is scaled by those tons against the contract total. E.g.
            // premium 9000, 40 tons and 150 seats gives 9000*15/40 = 3375. A contract with zero
            // Tons falls through with no income.
            case FlightKinds.Freight when p.Freights.Find(e.ObjectId) is { Tons: > 0 } fr:
                income = (long)fr.Premium * Math.Min(Math.Max(0, Math.Min(e.Passengers, plane.Seats / 10)), fr.Tons) / fr.Tons;
                break;
            case FlightKinds.Transit:
                // Transit pays seats times kilometres divided by 40. E.g. 200 seats over 3,000,000
                // m gives 200*3000/40 = 15000.
                income = (long)plane.Seats * w.Distance(e.From, e.To) / 1000
                       / 40;
                break;
        }
    }

    // --- order number quota ---------------------------------------------

    /// <summary>Order flights flown today against the day-varying daily allowance.</summary>
    private static bool CountOrderFlight(World w, Player p, Contract c)
    {
        // The allowance starts at 5 and drops by 1 for each of a%5==1, a%11==2, a%7==0 and an odd
        // a, so it lies between 1 and 5. E.g. a = 22 gives 5, while a = 21 (21%5 = 1, 21%7 = 0,
        // odd) gives 2.
        int a = w.Clock.Date + p.Index;
        int allowance = 5
                      - (a % 5 == 1 ? 1 : 0)
                      - (a % 11 == 2 ? 1 : 0);
        if (a % 7 == 0) allowance -= 1;
        allowance -= a % 2;
        // A manager order of a non-computer player is counted regardless of the allowance. Any
        // other order counts only while today's count is below the allowance.
        if ((!p.IsComputer && c.ManagerOrder) || p.FlightCounters.OrderFlightsToday < allowance)
        {
            p.FlightCounters.OrderFlights++;
            p.FlightCounters.OrderFlightsToday++;
            return true;
        }
        return false;
    }

    // --- image effects --------------------------------------------------

    /// <summary>Brochure targeting, crew/condition/cabin scores,
    /// price-performance, and the rent route image.</summary>
    private static void ImageEffects(World w, Player p, Plane plane, ref FlightEntry e)
    {
        // When the sabotage state returns a valid player index, this flight's image changes go to
        // that player instead of the flying one.
        var state = w.Rules.Get<IFlightSabotageState>();
        int target = state.BrochureTarget(w, p);
        Player brochureTarget = p;
        if (target >= 0 && target < Player.Count)
        {
            brochureTarget = w.Players[target];
            if (p.Owner == Owner.Player)
                w.Advise(p, 2357, plane.Name, brochureTarget.Airline);
        }

        int routeIdx = e.Kind == FlightKinds.Route ? w.RouteIndexOf(e.ObjectId) : -1;
        RentRoute? rr = routeIdx >= 0 ? p.RentRoutes[routeIdx] : null;

        CrewState crew = w.Rules.Get<ICrewMapping>().Crew(w, p, plane);
        // For non-computer players, crew quality below 50 or above 90 moves the target's image by
        // 1, but only when the entry's ObjectId is a multiple of 10. The route image first loses 1
        // if it is above 0.
        if (!p.IsComputer)
        {
            int crewQ = crew.Quality;
            if (crewQ < 50 && e.ObjectId % 10 == 0) brochureTarget.ChangeImage(-1);
            if (crewQ > 90 && e.ObjectId % 10 == 0) brochureTarget.ChangeImage(1);
            if (rr is { Image: > 0 }) rr.Image--;
        }

        // The score adds condition, equipment, attendant and price terms. E.g. condition 50 gives
        // -10, and cabin slots at 1, 2, 0, 2 add +3, for a total of -7.
        int score = 0;
        if (plane.Condition < 20) score -= 50;
        if (plane.Condition < 60) score -= 10;
        if (plane.Condition > 98) score += 10;
        for (int k = 0; k <= 3; k++)
        {
            if (plane.Equipment[k] == 0) score--;
            if (plane.Equipment[k] == 2) score += 2;
        }
        // Attendants present divided by attendants required, times 3, in integer steps; e.g. 4 of
        // 4 adds 3.
        if (!p.IsComputer && plane.Attendants > 0)
            score += 3 * crew.Attendants / plane.Attendants;

        // The reference ticket is three times ReferencePrice, or 90% of that for computer players.
        // E.g. with 900 as the reference, a price below 450 adds 10, and prices above 900, 1350
        // and 1800 each subtract a further 10.
        if (e.Kind == FlightKinds.Route)
        {
            long price = e.TicketPrice;
            long refTicket = w.ReferencePrice(e.From, e.To) * 3;
            if (p.IsComputer) refTicket = refTicket * 9 / 10;
            if (price < refTicket / 2) score += 10;
            if (price > refTicket) score -= 10;
            if (price > refTicket + refTicket / 2) score -= 10;
            if (price > refTicket + refTicket) score -= 10;
        }

        // score/10 truncates toward zero, so scores from -9 to 9 change nothing. The route image
        // changes only if the result would stay above 0, and it is then clamped to 0..100.
        brochureTarget.ChangeImage(score / 10);
        if (rr != null && rr.Image + score / 10 > 0)
        {
            rr.Image += score / 10;
            if (rr.Image > 100) rr.Image = 100;
            if (rr.Image < 0) rr.Image = 0;
        }
    }

    /// <summary>For each group of up to fifteen passengers, decide whether the
    /// group is satisfied, and publish the totals.</summary>
    public static void EvaluatePassengers(World w, Player p, Plane plane)
    {
        if (!HasEntry(plane)) return;
        ref FlightEntry e = ref Current(plane);
        if (!e.IsPassengerFlight) return;

        CrewState crew = w.Rules.Get<ICrewMapping>().Crew(w, p, plane);
        // ec adds the four cabin equipment levels to the attendants beyond those required. It also
        // feeds the seed, so the same player, time, cabin and origin city repeat the same rolls.
        int ec = plane.Equipment[0] + plane.Equipment[1] + plane.Equipment[2] + plane.Equipment[3]
                 + (crew.Attendants - plane.Attendants);
        var rnd = new TeakRand(p.Index + w.Clock.Date + w.Clock.Hour + ec + e.From);

        // How far the route's ticket price exceeds the reference price, in percent.
        int asked = 0;
        if (e.Kind == FlightKinds.Route)
        {
            int idx = w.RouteIndexOf(e.ObjectId);
            if (idx >= 0)
            {
                long price = p.RentRoutes[idx].TicketPrice;
                long reference = w.ReferencePrice(e.From, e.To) * 3;
                // E.g. a tripled reference of 900 and a price of 1080 gives 20. A price at or
                // below the reference leaves 0.
                if (reference > 0 && price > reference) asked = (int)Math.Min(100, (price - reference) * 100 / reference);
            }
        }

        int crewQuality = crew.Quality;
        int total = e.Passengers + e.PassengersFC;
        int sat = 0, unsat = 0;
        // Groups run from total/15 down to 0, and group 0 holds the remainder; e.g. 47 passengers
        // form three groups of 15 and one of 2. With exactly 30 passengers the last group is empty
        // and adds nothing.
        for (int i = total / CustomersPerPerson; i >= 0; i--)
        {
            int n = i == 0 ? total % CustomersPerPerson : CustomersPerPerson;
            bool ok;
            // The checks run in order and the first match decides: a roll above condition fails
            // the group, cabin equipment can pass it early, and then crew quality and the asked
            // price can fail it. Each roll is drawn only when its check is reached, so the number
            // of draws per group varies.
            if (rnd.Rand(70) > plane.Condition) ok = false;
            else if (ec > 4 && rnd.Rand(100) < 40) ok = true;
            else if (ec > 8 && rnd.Rand(100) < 55) ok = true;
            else if (rnd.Rand(65) > crewQuality) ok = false;
            else if (asked != 0 && rnd.Rand(130) < asked) ok = false;
            else ok = true;
            if (ok) sat += n; else unsat += n;
        }

        w.Events.Publish(new PassengersEvaluated
        {
            Player = p, Plane = plane, Satisfied = sat, Unsatisfied = unsat,
        });
    }

    // --- per-hour steps --------------------------------------------------

    /// <summary>Per-hour portion: problem decays, passenger
    /// recalculation, next-flight selection, delay-before-takeoff checks.</summary>
    public static void Hourly(World w)
    {
        int date = w.Clock.Date, hour = w.Clock.Hour;
        IRoutePassengerRule passRule = w.Rules.Get<IRoutePassengerRule>();
        IStrikeStatus strikes = w.Rules.Get<IStrikeStatus>();
        ICrewMapping crewMap = w.Rules.Get<ICrewMapping>();

        foreach (Player p in w.Players)
        {
            // ToList builds a new list, so the loop is unaffected if the fleet changes while it
            // runs.
            foreach (Plane plane in p.Planes.ToList())
            {
                // Both problem timers count down by one per hour until they reach 0.
                if (plane.Problem > 0) plane.Problem--;
                if (plane.PseudoProblem > 0) plane.PseudoProblem--;

                FlightEntry[] arr = plane.Plan.Entries;
                // Every route entry in the plan is recalculated, not only the next one.
                for (int i = 0; i < FlightPlan.Size; i++)
                    if (arr[i].Kind == FlightKinds.Route)
                        passRule.Calculate(w, p, plane, ref arr[i]);

                plane.Plan.UpdateNextFlight(date, hour);

                // Only non-computer entries whose start is exactly one hour ahead are checked.
                // Times are compared as hours counted from day 0, as date*24+hour.
                for (int i = FlightPlan.Size - 1; i >= 0; i--)
                {
                    if (p.IsComputer || arr[i].Kind == FlightKinds.Empty) continue;
                    if (arr[i].StartDate * 24 + arr[i].StartHour - 1 != date * 24 + hour) continue;

                    int reason = 0;
                    bool delay = false;
                    // A later matching reason replaces the pseudo-problem reason. The order is
                    // strike, missing crew, condition below 15, an order leg with Okay 1, then a
                    // real problem.
                    if (plane.PseudoProblem > 0) { delay = true; reason = 2358; }
                    if (strikes.IsStriking(w, p)) { delay = true; reason = 2356; }
                    else if (CrewShort(crewMap.Crew(w, p, plane), plane)) { delay = true; reason = 2350; }
                    else if (plane.Condition < CustomersPerPerson) { delay = true; reason = 2351; }
                    else if (arr[i].Kind == FlightKinds.Order && arr[i].Okay == 1) { delay = true; reason = 2352; }
                    else if (plane.Problem > 0) { delay = true; reason = 2355; }

                    if (delay)
                    {
                        if (p.Owner == Owner.Player)
                            w.Advise(p, reason, plane.Name, w.City(arr[i].From).Name);
                        ref FlightEntry e = ref arr[i];
                        // The start moves one hour later, and hour 24 rolls into hour 0 of the
                        // next day. The plan is then re-sorted and re-checked, and pointers and
                        // contracts are refreshed, so next hour the moved entry is again one hour
                        // from its start and is checked again.
                        e.StartHour++;
                        if (e.StartHour >= 24) { e.StartHour -= 24; e.StartDate++; }
                        w.Events.Publish(new FlightDelayed { Player = p, Plane = plane, EntryIndex = i, ReasonTextId = reason });
                        FlightPlanner.Check(w, p, plane, sort: true, planGates: true);
                        plane.Plan.UpdatePointers(date, hour);
                        ContractUsage.UpdateContracts(w, p);
                    }
                }
                plane.Plan.UpdateNextStart(date, hour);
            }
        }
    }

    private static bool CrewShort(CrewState c, Plane plane) =>
        c.Pilots < plane.Pilots || c.Attendants < plane.Attendants;

    // --- landings --------------------------------------------------------

    /// <summary>Planes whose scheduled landing is this hour are evaluated
    /// against their passengers and land, or (at home) start the
    /// roll-off/gate cycle the minute steps drive.</summary>
    public static void Landings(World w)
    {
        int date = w.Clock.Date, hour = w.Clock.Hour;
        foreach (Player p in w.Players)
        {
            if (p.IsOut) continue;
            foreach (Plane plane in p.Planes.ToList())
            {
                if (!HasEntry(plane)) continue;
                ref FlightEntry e = ref Current(plane);
                if (e.LandHour != hour || e.LandDate != date) continue;

                int city = e.To;

                // An empty order flight brings help to broken-down planes at its destination.
                if (e.Kind == FlightKinds.Order && e.Passengers == 0)
                {
                    // Each of the player's planes in that city with more than one hour of problem
                    // loses 15 hours, but never drops below 1.
                    foreach (Plane pl in p.Planes.Items)
                    {
                        if (pl.Location == city && pl.Problem > 1)
                        {
                            pl.Problem = Math.Max(1, pl.Problem - CustomersPerPerson);
                            w.Advise(p, 2320, w.City(city).Name, pl.Problem);
                        }
                    }
                }

                // At home the plane only enters the Landing phase. HomeAirportStep completes the
                // landing, including the passenger evaluation at the gate.
                if (city == w.HomeCity)
                {
                    plane.Location = PlaneLocation.Landing;
                    plane.PhaseStartMinute = w.AbsoluteMinute;
                    plane.Unloaded = false;
                }
                else
                {
                    // Transit and freight legs carry no passengers to evaluate.
                    if (e.Kind is not (FlightKinds.Transit or FlightKinds.Freight))
                        EvaluatePassengers(w, p, plane);
                    plane.Location = city;
                    plane.GlobeX = w.City(city).GlobeX;
                    plane.GlobeY = w.City(city).GlobeY;
                    w.Events.Publish(new FlightLanded { Player = p, Plane = plane, Entry = e, City = city });
                }
            }
        }
    }

    // --- departures ------------------------------------------------------

    /// <summary>Planes whose scheduled takeoff is this hour book their flight
    /// and head out; planes leaving from home with a gate wait in the airport
    /// (-3 → -2 → -5).</summary>
    public static void Departures(World w)
    {
        int date = w.Clock.Date, hour = w.Clock.Hour;
        foreach (Player p in w.Players)
        {
            if (p.IsOut) continue;
            foreach (Plane plane in p.Planes.ToList())
            {
                if (!HasEntry(plane)) continue;
                int index = plane.Plan.NextFlight;
                ref FlightEntry e = ref plane.Plan.Entries[index];
                // Only the entry at NextFlight can depart, and only in the exact hour of its
                // start.
                if (e.Kind == FlightKinds.Empty || e.StartDate != date || e.StartHour != hour) continue;

                p.FlightCounters.FlightsToday++;

                int city = e.From;
                // Passenger legs from home with a real gate wait at that gate, and their booking
                // runs later from HomeAirportStep after taxiing. All other departures book at
                // once.
                if (city == w.HomeCity && e.Gate != FlightEntry.GateNone && e.Gate != FlightEntry.GateAway && e.Kind is not (FlightKinds.Transit or FlightKinds.Freight))
                {
                    plane.Location = PlaneLocation.AtGate;
                    // Masking with 255 keeps the hour in the range GateStartHour uses, where 255
                    // marks an arrival instead.
                    plane.GateStartHour = e.StartHour & 255;
                    plane.PhaseStartMinute = w.AbsoluteMinute;
                }
                else
                {
                    plane.Location = PlaneLocation.Airborne;
                    // A passenger leg from home with no gate still departs at once, but it costs 2
                    // image points and sends an advice.
                    bool rollOff = city == w.HomeCity && e.Gate == FlightEntry.GateNone && e.Kind is not (FlightKinds.Transit or FlightKinds.Freight);
                    BookFlight(w, p, plane, index);
                    if (rollOff)
                    {
                        w.Advise(p, 2353, plane.Name, w.City(city).Name);
                        p.ChangeImage(-2);
                        // OutOfGates is counted only when this option is set.
                        if (w.Options.FixOutOfGatesCounter)
                            p.OutOfGates++;
                    }
                }
            }
        }
    }

    // --- home airport cycle ---------------------------------------------

    /// <summary>Minute step of the home airport: roll-off, gate, unloading
    /// and taxiing timers.</summary>
    public static void HomeAirportStep(World w)
    {
        long now = w.AbsoluteMinute;
        int hour = w.Clock.Hour, minute = w.Clock.Minute;
        foreach (Player p in w.Players)
        {
            if (p.IsOut) continue;
            foreach (Plane plane in p.Planes.ToList())
            {
                switch (plane.Location)
                {
                    case PlaneLocation.Landing:    // rolled off after landing — 5 minutes
                        if (now - plane.PhaseStartMinute >= 5)
                            EndLandingRoll(w, p, plane, now);
                        break;
                    case PlaneLocation.AtGate:    // in the airport, gate start hour pending (255 = arrival)
                        if (plane.GateStartHour == 255)
                        {
                            // Passengers are evaluated once, five minutes after the plane reaches
                            // the gate. Unloaded stops the evaluation from repeating.
                            if (!plane.Unloaded && now - plane.PhaseStartMinute >= 5)
                            {
                                plane.Unloaded = true;
                                EvaluatePassengers(w, p, plane);
                            }
                            bool waitedAnHour = now - plane.PhaseStartMinute >= 60;
                            // The plane leaves the gate at minute 50, or after an hour there if
                            // that comes first, but only once it has been unloaded.
                            if (plane.Unloaded && (minute >= 50 || waitedAnHour))
                            {
                                plane.Location = w.HomeCity;
                                PublishLanded(w, p, plane, noGate: false);
                            }
                        }
                        else
                        {
                            int pending = plane.GateStartHour;
                            // A departing plane starts taxiing from minute 55 of its gate hour, or
                            // at once if that hour has passed. Pending 23 at hour 0 covers the day
                            // rollover, which pending < hour would miss.
                            if ((pending == hour && minute >= 55) || pending < hour || (pending == 23 && hour == 0))
                            {
                                plane.Location = PlaneLocation.TakingOff;
                                plane.PhaseStartMinute = now;
                            }
                        }
                        break;
                    case PlaneLocation.TakingOff:    // taxiing — 3 minutes
                        // Gate departures are booked here, when the 3-minute taxi ends.
                        if (now - plane.PhaseStartMinute >= 3)
                        {
                            if (HasEntry(plane))
                                BookFlight(w, p, plane, plane.Plan.NextFlight);
                            plane.Location = PlaneLocation.Airborne;
                        }
                        break;
                }
            }
        }
    }

    private static void PublishLanded(World w, Player p, Plane plane, bool noGate)
    {
        // Without a current entry, the event carries FlightEntry.Empty.
        FlightEntry leg = HasEntry(plane) ? Current(plane) : FlightEntry.Empty;
        w.Events.Publish(new FlightLanded { Player = p, Plane = plane, Entry = leg, City = w.HomeCity, AtHome = true, NoGate = noGate });
        // The globe position is set only if the home city is found in the city data.
        Data.City? home = w.Data.Cities.Find(w.HomeCity);
        if (home != null) { plane.GlobeX = home.GlobeX; plane.GlobeY = home.GlobeY; }
    }

    private static void EndLandingRoll(World w, Player p, Plane plane, long now)
    {
        if (!HasEntry(plane)) { plane.Location = w.HomeCity; return; }
        ref FlightEntry e = ref Current(plane);
        if (e.Kind is not (FlightKinds.Transit or FlightKinds.Freight) && e.Gate != FlightEntry.GateAway)
        {
            if (e.Gate == FlightEntry.GateNone)
            {
                // A home return with no gate: the passengers are counted
                // unsatisfied and the image suffers.
                int idx = e.Kind == FlightKinds.Route ? w.RouteIndexOf(e.ObjectId) : -1;
                // Unsatisfied passengers are rounded up to the next full group of 15. E.g. 47
                // becomes 60, and 45 also becomes 60.
                int unsat = (e.Passengers / CustomersPerPerson + 1) * CustomersPerPerson;
                w.Events.Publish(new PassengersEvaluated { Player = p, Plane = plane, Unsatisfied = unsat });
                plane.Location = w.HomeCity;
                w.Advise(p, 2354, plane.Name, w.City(e.To).Name);
                p.ChangeImage(-2);
                // The route image drops by 2, to no less than 0, only when the player's image
                // after the cut is a multiple of 10.
                if (idx >= 0 && p.Image % 10 == 0)
                {
                    RentRoute rr = p.RentRoutes[idx];
                    rr.Image = rr.Image > 1 ? rr.Image - 2 : 0;
                }
                PublishLanded(w, p, plane, noGate: true);
            }
            else
            {
                // Arrivals get GateStartHour 255, the marker HomeAirportStep checks for unloading.
                plane.Location = PlaneLocation.AtGate;
                plane.GateStartHour = 255;
                plane.PhaseStartMinute = now;
                plane.Unloaded = false;
            }
        }
        else
        {
            // Transit, freight and GateAway legs skip the gate and are placed straight at their
            // destination.
            plane.Location = e.To;
            PublishLanded(w, p, plane, noGate: false);
        }
    }

    // --- incidents -------------------------------------------------------

    /// <summary>Quality incidents, seasonal equipment incidents, and the
    /// globe position update of airborne planes.</summary>
    public static void Incidents(World w)
    {
        int date = w.Clock.Date, hour = w.Clock.Hour, minute = w.Clock.Minute;

        foreach (Player p in w.Players)
        {
            if (p.IsOut) continue;
            foreach (Plane plane in p.Planes.ToList())
            {
                if (plane.Location != PlaneLocation.Airborne || !HasEntry(plane)) continue;
                ref FlightEntry e = ref Current(plane);
                // Planes are skipped until hour StartHour+1 of their start date. From then on, and
                // on any later date, they are checked.
                if (date <= e.StartDate && (date != e.StartDate || hour < e.StartHour + 1)) continue;

                // The seed uses only the clock, so every plane checked in the same minute gets the
                // same sequence of draws.
                var rnd = new TeakRand(date + hour + minute);

                // A quality incident needs condition below 80 and a roll above condition+4920. At
                // condition 60 only rolls above 4980 hit, so better condition makes incidents
                // rarer.
                if (plane.Condition < 80 && rnd.Rand(5000) > plane.Condition + 4920
                    && e.IsPassengerFlight && e.Passengers > 0)
                {
                    w.Rules.Get<IIncidentEconomics>().QualityIncident(w, p);
                    if (e.Kind == FlightKinds.Route)
                    {
                        int idx = w.RouteIndexOf(e.ObjectId);
                        // A quality incident on a route cuts the route image to 80%, with integer
                        // truncation.
                        if (idx >= 0) p.RentRoutes[idx].Image = p.RentRoutes[idx].Image * 8 / 10;
                    }
                    int dice = rnd.Rand(9);
                    plane.AddIncident(date, w.Clock.Time, dice);
                    w.Advise(p, 2360 + dice, plane.Name);
                    w.Events.Publish(new PlaneIncident { Player = p, Plane = plane, Code = dice });
                }
                if (rnd.Rand(5000) > 4980)
                {
                    // The seasonal incident needs equipment slot 7 in season 1 and slot 6 in other
                    // seasons. Level 2 in that slot prevents it. The incident code is 10 plus the
                    // season.
                    int dice = 10 + w.Clock.Season, needed = w.Clock.Season == 1 ? 7 : 6;
                    if (plane.Equipment[needed] != 2)
                    {
                        w.Rules.Get<IIncidentEconomics>().SeasonalIncident(w, p);
                        plane.AddIncident(date, w.Clock.Time, dice);
                        w.Advise(p, 2370 + w.Clock.Season, plane.Name);
                        w.Events.Publish(new PlaneIncident { Player = p, Plane = plane, Code = dice, Seasonal = true });
                    }
                }

                // hour 8, 9-17 while the day goes on, or on :00.
                if (hour == 8 || (hour >= 9 && hour < 18 && !w.CallItADay) || minute == 0)
                    UpdateGlobePosition(w, plane, ref e);
            }
        }
    }

    /// <summary>Interpolate the globe position the shorter way round by the
    /// elapsed fraction of the flight.</summary>
    private static void UpdateGlobePosition(World w, Plane plane, ref FlightEntry e)
    {
        Data.City? from = w.Data.Cities.Find(e.From);
        Data.City? to = w.Data.Cities.Find(e.To);
        if (from == null || to == null) return;

        // The flight length is counted from the hour after the start; e.g. start 10 and landing 14
        // on the same day gives 3 hours, then converted to clock units. A zero length becomes one
        // hour so the division below cannot be by zero.
        long hours = e.LandHour - e.StartHour - 1 + 24L * (e.LandDate - e.StartDate);
        hours *= GameClock.UnitsPerHour;
        if (hours == 0) hours = GameClock.UnitsPerHour;
        long elapsed = w.Clock.Time;
        // The elapsed time since (StartHour+1)*60000 is turned into a fraction in 1/256 steps. The
        // second branch handles a flight that has passed midnight by counting from a full day of
        // 1440000.
        if (e.StartHour * 60000L <= elapsed)
            hours = (elapsed - (e.StartHour + 1) * 60000L) * 256 / hours;
        else
            hours = ((1440000L - ((e.StartHour + 1) * 60000L - elapsed))) * 256 / hours;

        // Across the ±180 seam, X moves the other way round the globe. E.g. from 170 to -170 it
        // rises by 20 and can pass 180, since the value is not wrapped back.
        if (Math.Abs(to.GlobeX - from.GlobeX) < 180)       // the short way
            plane.GlobeX = (int)((from.GlobeX * (256 - hours) + to.GlobeX * hours) / 256);
        else if (to.GlobeX > from.GlobeX)
            plane.GlobeX = (int)(from.GlobeX + -(360 - (to.GlobeX - from.GlobeX)) * hours / 256);
        else
            plane.GlobeX = (int)(from.GlobeX + (360 - (from.GlobeX - to.GlobeX)) * hours / 256);

        // Y is interpolated straight between the two cities with the same fraction.
        plane.GlobeY = (int)((from.GlobeY * (256 - hours) + to.GlobeY * hours) / 256);
    }

    // --- breakdowns ------------------------------------------------------

    /// <summary>Between 6 and 16 o'clock, one airborne, worn plane of the
    /// local player landing this hour may break down.</summary>
    public static void Breakdowns(World w)
    {
        int date = w.Clock.Date, hour = w.Clock.Hour;
        // Breakdowns run only from 6 to 16 o'clock, while the day goes on, and only for the local
        // human player.
        if (w.CallItADay || hour <= 5 || hour >= 17) return;

        Player p = w.Local;
        if (p.IsOut || p.IsComputer) return;
        // A new breakdown needs at least two planes, none of which has a problem at the moment.
        foreach (Plane pl in p.Planes.Items) if (pl.Problem != 0) return;
        if (p.Planes.Count < 2) return;

        var rnd = new TeakRand(date + hour + w.Clock.Minute);
        // The scan runs from the highest slot down and returns after the first breakdown, so each
        // call breaks at most one plane.
        for (int i = p.Planes.Capacity - 1; i >= 0; i--)
        {
            Plane? plane = p.Planes[i];
            if (plane == null || plane.Location != PlaneLocation.Airborne || !HasEntry(plane)) continue;
            ref FlightEntry e = ref Current(plane);
            if (e.LandDate != date || e.LandHour != hour) continue;
            // A plane breaks only if the first roll is 0, the second roll exceeds its condition,
            // and its condition is below 90.
            if (rnd.Rand(10) != 0 || rnd.Rand(100) <= plane.Condition || plane.Condition >= 90)
                continue;

            // Downtime is 4 plus a third of a roll below 101-condition, and a further roll can add
            // 15 hours. E.g. condition 70 with a roll of 30 gives 14 hours, or 29 with the extra.
            int downtime = 4 + rnd.Rand(101 - plane.Condition) / 3;
            plane.Problem = downtime + (rnd.Rand(4) == 0 ? CustomersPerPerson : 0);
            Contract? spare = null;
            // Landing at home removes the extra hours again, but the problem stays at least 4.
            if (e.To == w.HomeCity)
                plane.Problem = Math.Max(4, plane.Problem - CustomersPerPerson);
            else if (plane.Problem > 20)
            {
                // A spare-part flight from home to the stranded plane.
                spare = new Contract { From = w.HomeCity, To = e.To, Persons = 0,
                                       Date = date, LastDate = date + (plane.Problem - (24 - hour)) / 24,
                                       InPlan = 0, Okay = 0, Premium = 0, Penalty = 0 };
                // Away from home, downtimes over 20 hours add a zero-premium spare-part contract.
                // Its LastDate counts the hours left after today in whole days; e.g. problem 40 at
                // hour 10 gives (40-14)/24 = 1 day later.
                p.Contracts.Add(spare);
            }

            if (p.Owner == Owner.Player && !p.IsOut)
            {
                if (spare != null)
                    w.Events.Publish(new LetterSent(p, "Lett", 507, plane.Name, plane.Problem, w.City(w.HomeCity).Name, w.City(e.To).Name));
                else
                    w.Events.Publish(new LetterSent(p, "Lett", 506, plane.Name, plane.Problem));
            }
            if (!w.CallItADay) w.Advise(p, 2309, plane.Name);

            w.Events.Publish(new PlaneBreakdown { Player = p, Plane = plane, Hours = plane.Problem, SparePartContract = spare });
            return;
        }
    }

    // --- refits ----------------------------------------------------------

    /// <summary>Per hour, apply pending cabin conversions of planes on the
    /// ground and book their cost.</summary>
    public static void ApplyRefits(World w)
    {
        foreach (Player p in w.Players)
        {
            // Players with InPlanePropRoom set are skipped unless CallItADay is set.
            if (p.IsOut || (p.InPlanePropRoom && !w.CallItADay)) continue;
            foreach (Plane plane in p.Planes.Items)
            {
                if (!PlaneLocation.IsOnGround(plane.Location)) continue;

                long total = 0;
                // Each of the eight equipment slots that differs from its target is changed at
                // once and its cost is added. Only human players are charged and get the event.
                for (int e = 0; e < 8; e++)
                {
                    if (plane.Equipment[e] != plane.EquipmentTarget[e])
                    {
                        total += Equip.ChangeCost(e, plane.Equipment[e], plane.EquipmentTarget[e], plane.Seats);
                        plane.Equipment[e] = plane.EquipmentTarget[e];
                    }
                }
                if (total != 0 && p.IsHuman)
                {
                    p.Book(-total, 2110, plane.Name);
                    w.Events.Publish(new PlaneRefitted { Player = p, Plane = plane, Cost = total });
                }
            }
        }
    }

    /// <summary>Pending refit cost estimate, for the performance window.</summary>
    public static long PendingRefitCost(Player p)
    {
        // Same per-slot sum as ApplyRefits, but nothing is changed, and planes count wherever they
        // are.
        long total = 0;
        foreach (Plane plane in p.Planes.Items)
            for (int e = 0; e < 8; e++)
                if (plane.Equipment[e] != plane.EquipmentTarget[e])
                    total += Equip.ChangeCost(e, plane.Equipment[e], plane.EquipmentTarget[e], plane.Seats);
        return total;
    }
}
