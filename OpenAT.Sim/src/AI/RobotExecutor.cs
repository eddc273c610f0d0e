/*
 * Runs one scheduled action for a computer-controlled airline each time Execute is called. Execute
 * first skips players who are human or out of the game and skips an exact repeat of the same
 * action at the same date and time. It then builds a Ctx, picks a disliked rival, may trigger a
 * phone call, and dispatches to a handler. The handler issues world commands or edits plane and
 * robot state, and sets WorkCountdown. Afterwards the countdown is shortened for slot 2 and for
 * the speed features, every plane's flight plan is checked, and the current action is cleared.
 * Order and freight taking share FreePoint, which gives the city and hour from which new flights
 * are appended to a plane.
 */
using OpenAT.Formats;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Items;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.AI;

public static class RobotExecutor
{
    /// <summary>
    /// Share of issued stock, in percent, above which the Max20Percent feature sells the owner's
    /// own shares in Bank. Office also compares a neighbour's route usage against it.
    /// </summary>
    public const int OwnStakeTargetPercent = 20;
    /// <summary>
    /// Lowest share price at which that own-stake sale is made.
    /// </summary>
    public const int OwnStakeMinPrice = 200;
    /// <summary>
    /// Amount booked as a cost for each equipment step that Luxury adds to a plane.
    /// </summary>
    public const long LuxuryStepPrice = 170000L;

    /// <summary>
    /// Handles the bank visit in a fixed order: dividend, then credit, then the own-stake sale,
    /// then the fire sale, then buying a rival's shares, then buying own shares, then setting the
    /// countdown. Earlier steps change Money and Credit, and later conditions read those updated
    /// values.
    /// </summary>
    static void Bank(Ctx c)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S; int slot = c.Slot; int date = w.Clock.Date;
        // --- Dividend: slot 1 or HighSharePrice sets 25 %, otherwise an occasional random raise.
        if (slot == 1 || c.Has(RobotFeature.HighSharePrice))
            w.Execute(new SetDividendCommand(p.Index, Player.MaxDividend, false));
        else if (c.Rnd.Rand(10) == 0)
        {
            // A raise starts from the current dividend, and two independent rolls may each add
            // one. The result is clamped to 5..MaxDividend, so a dividend of 3 with no lucky roll
            // is still set to 5.
            int d = p.Dividend;
            if (c.Rnd.Rand(5) == 0) d++;
            if (c.Rnd.Rand(10) == 0) d++;
            w.Execute(new SetDividendCommand(p.Index, System.Math.Max(5, System.Math.Min(Player.MaxDividend, d)), false));
        }
        // --- Credit management
        bool payback = c.Has(RobotFeature.PaybackCredit);
        // With MaxCredit the robot tops its credit up to the daily target, the same as slot 1, and
        // the two repay paths below are skipped.
        bool noAutoBorrow = c.Has(RobotFeature.MaxCredit);
        // PaybackCredit repays everything above a 250000 cash reserve once money exceeds 750000
        // after day 1. For example, money 1,000,000 and credit 100,000 repay all 100,000. Amounts
        // are capped at int.MaxValue.
        if (payback && p.Money > 750000L && date > 1 && !noAutoBorrow)
            RobotShortcuts.RepayCredit(p, System.Math.Min(int.MaxValue, System.Math.Min(p.Credit, p.Money - 250000L)));
        // The credit target grows by 50000 a day: day 10 gives 1,500,000.
        long target = 1000000L + 50000L * date;
        // The three branches are exclusive. Slot 1 or MaxCredit borrows up to the target unless
        // PaybackCredit is set. Otherwise, credit is repaid down to a 1.5M cash floor, or, failing
        // that, money is raised back to 1.4M.
        if ((slot == 1 || noAutoBorrow) && p.Credit < target && !payback)
        {
            RobotShortcuts.Borrow(p, System.Math.Min(int.MaxValue, target - p.Credit));
        }
        else if (p.Money > 1500000L && p.Credit > 0L && slot != 1 && !noAutoBorrow)
        {
            // Repays only the cash above 1,500,000 and never more than the credit. Money 1,800,000
            // with credit 500,000 repays 300,000.
            RobotShortcuts.RepayCredit(p, System.Math.Min(int.MaxValue, System.Math.Min(p.Credit, p.Money - 1500000L)));
        }
        else if (p.Money < 1000000L && slot != 1 && !payback)
        {
            // Borrows the gap to 1,400,000: money 600,000 borrows 800,000.
            RobotShortcuts.Borrow(p, System.Math.Min(int.MaxValue, 1400000L - p.Money));
        }
        // --- Own-stock sale when owner holds more than 20 % and price >= 200.
        if (c.Has(RobotFeature.Max20Percent) && p.SharesIssued > 0L
            && (p.SharesOwned[p.Index] * 100L / p.SharesIssued) > OwnStakeTargetPercent
            && p.SharePrice >= OwnStakeMinPrice)
        {
            // Excess is what lies above 20 % of issued shares. With 10000 issued and 2500 owned,
            // the stake is 25 % and 500 shares are sold.
            long excess = p.SharesOwned[p.Index] - (p.SharesIssued * OwnStakeTargetPercent) / 100L;
            if (excess > 0L) RobotShortcuts.SellOwnStake(p, excess, 20000L);       // fixed 20000 asked price
        }
        // Any slot with credit above 3M qualifies, and slot 2 also qualifies above 1M if it has
        // SellShares. Slot 1 then only sells when money is below -100000.
        if ((p.Credit > 1000000L && slot == 2 && c.Has(RobotFeature.SellShares)) || p.Credit > 3000000L)
        {
            if (slot != 1 || p.Money < -100000L) RobotShortcuts.FireSale(w, p);
        }
        // --- Buy opponent or own shares: SharePrice < Dividend/2
        bool priceLow = p.SharePrice < p.Dividend / 2;
        // Buying a rival's shares needs no plane or rocket saving, a disliked rival picked this
        // call (Dislike >= 0), and either plenty of cash with low credit or a low price.
        if (!r.SavingForPlane && !r.SavingForRocket && !c.Has(RobotFeature.DontBuyAnyShares)
            && ((p.Money > 3000000L && p.Credit < 1000000L) || (p.Money > 2000000L && priceLow))
            && c.Dislike >= 0)
        {
            long bought = RobotShortcuts.BuyFreeFloat(w, p, w.Players[c.Dislike], priceLow);
            if (bought > 0L) c.Log($"buys {bought} shares of P{c.Dislike}");
        }
        // Own shares are not bought under PaybackCredit or Max20Percent; Max20Percent sells the
        // stake above 20 % in this same method.
        if (!payback && !c.Has(RobotFeature.DontBuyAnyShares) && !c.Has(RobotFeature.Max20Percent))
        {
            // Slot 1 always counts as under the credit target, because the branch above keeps it
            // borrowed up to the daily target.
            bool belowCreditTarget = p.Credit < 1000000L || slot == 1;
            if (((p.Money > 3000000L && belowCreditTarget && c.Has(RobotFeature.BuyOwnShares))
                || (p.Money > 6000000L && belowCreditTarget)
                || (p.Money > 2000000L && priceLow)))
                RobotShortcuts.BuyFreeFloat(w, p, p, priceLow);
        }
        // The work time for a bank visit comes from the AI tuning table.
        r.WorkCountdown = c.Work(RobotAction.Bank);
    }

    /// <summary>
    /// Takes passenger orders from the Last Minute or Travel Agency board. In route mode the board
    /// is not visited, but the work time and TimeAgents are still set.
    /// </summary>
    static void Agent(Ctx c, OfferSource src)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S;
        if (!r.RouteMode)
        {
            OfferBoard board = src == OfferSource.LastMinute ? OfferBoard.LastMinute : OfferBoard.TravelAgency;
            // The visit commands, with a fourth argument of 0 before and 3 after, surround the
            // call to TakeOrders. City index -1 marks the home boards.
            w.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(p.Index, board, -1, 0));
            TakeOrders(c, src == OfferSource.LastMinute ? w.LastMinute : w.TravelAgency, src, -1);
            w.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(p.Index, board, -1, 3));
        }
        r.WorkCountdown = c.Work(src == OfferSource.LastMinute ? RobotAction.LastMinute : RobotAction.TravelAgency);
        r.TimeAgents = w.Clock.Time;
    }

    // ShortFlights with four aircraft returns before visiting the office.
    static void CargoOffice(Ctx c)
    {
        // Takes freight from the home freight office unless the robot is in route mode.
        World w = c.W; Player p = c.P; RobotState r = c.S;
        // This early return leaves WorkCountdown and TimeAgents at their previous values.
        if (c.Has(RobotFeature.ShortFlights) && p.Planes.Count == 4) return;
        if (!r.RouteMode)
        {
            w.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(p.Index, OfferBoard.FreightOffice, -1, 0));
            TakeCargo(c, w.FreightOffice, -1);
            w.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(p.Index, OfferBoard.FreightOffice, -1, 0));
        }
        r.WorkCountdown = c.Work(RobotAction.Cargo);
        r.TimeAgents = w.Clock.Time;
    }

    // AbroadOrders: iterate all non-home cities
    static void AbroadOrders(Ctx c)
    {
        // Visits each foreign city board where the player, or an active rival it cooperates with,
        // has a branch. ForeignContracts.Length serves as the city count.
        World w = c.W; Player p = c.P;
        int home = w.CityIndex(w.HomeCity);
        for (int ci = 0; ci < w.ForeignContracts.Length; ci++)
        {
            if (ci == home) continue;
            bool mine = p.BranchAt(ci).Rank != 0;
            // The scan ends as soon as one cooperating branch is found.
            for (int rival = 0; rival < Player.Count && !mine; rival++)
                if (!w.Players[rival].IsOut && p.Cooperates[rival] && w.Players[rival].BranchAt(ci).Rank != 0) mine = true;
            if (!mine) continue;
            w.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(p.Index, OfferBoard.Branch, ci, 0));
            TakeOrders(c, w.ForeignContracts[ci], OfferSource.Abroad, ci);
            // Freight is skipped in route mode and for ShortFlights with exactly four planes, the
            // same rule CargoOffice applies.
            if (!c.S.RouteMode && !(c.Has(RobotFeature.ShortFlights) && p.Planes.Count == 4)) TakeCargo(c, w.ForeignFreight[ci], ci);
            w.Execute<VisitOfferBoardCommand>(new VisitOfferBoardCommand(p.Index, OfferBoard.Branch, ci, 3));
        }
    }

    // Robot free point: landing city and hour after the last planned flight.
    public static void FreePoint(World w, Player p, Plane plane, out int city, out int hour)
    {
        // Hours are counted from the start of today and can exceed 23. On day 0 at hour 9 the
        // default start is staggered by Index / 2, so indices 0–3 add 0, 0, 1, 1.
        int cur = w.Clock.Hour, date = w.Clock.Date;
        city = plane.Plan.StartCity;
        hour = cur + 2 + (date == 0 && cur == 9 ? p.Index / 2 : 0);
        FlightEntry[] t = plane.Plan.Entries;
        // Scans the plan from the last entry backwards and uses the first non-empty one. A flight
        // landing tomorrow at 5 gives hour 5 + 1 + 24 = 30 in its destination city.
        for (int i = FlightPlan.Size - 1; i >= 0; i--) if (t[i].Kind != FlightKinds.Empty)
        {
            city = t[i].To; hour = t[i].LandHour + 1 + (t[i].LandDate - date) * 24; break;
        }
        // The free point never lies less than two hours ahead of now.
        if (hour < cur + 2) hour = cur + 2;
    }

    // ShortFlights with four planes rejects offers beyond 3000 km and offers of 90 passengers or fewer.
    static bool ShortFlightsReject(Ctx c, Contract o) =>
        c.Has(RobotFeature.ShortFlights) && c.P.Planes.Count == 4
            && (c.W.Distance(o.From, o.To) > 3_000_000 || o.Persons <= 90);

    // TutorialLimit holds Travel Agency/Last Minute orders once the order statistic
    // reaches two per day plus 3 + slot % 2. Abroad orders are exempt.
    static bool TutorialLimitOk(Ctx c, OfferSource src) =>
        src == OfferSource.Abroad || !c.Has(RobotFeature.TutorialLimit)
            || c.P.Statistics.Total(StatId.Orders)
               < c.W.Clock.Date * 2 + 3 + (c.Slot & 1);

    /// <summary>
    /// For every plane, makes three passes at its current free point. Passes 0 and 1 take the first
    /// local offer leaving from that city; pass 2 takes the nearest reachable offer within the
    /// source's distance bands. FreePoint is recomputed on every pass because an accepted order
    /// appends a flight and moves the plane's free point.
    /// </summary>
    static void TakeOrders(Ctx c, ContractBoard board, OfferSource src, int cityIndex)
    {
        World w = c.W; Player p = c.P;
        var limits = Limits.Of(src);
        // Iterates over a copy of the plane list.
        foreach (Plane plane in p.Planes.ToList())
            // Three passes per plane.
            for (int loop = 0; loop <= 2; loop++)
            {
                FreePoint(w, p, plane, out int hv, out int hourv);
                // The horizon is 71 hours for the Travel Agency and 47 for Last Minute and abroad
                // offers; planes free later than that take nothing.
                if (hourv < 0 || hourv >= limits.FreeHorizon) continue;
                if (loop < 2)
                {
                    // Local offer at the free-point airport.
                    for (int i = ContractBoard.Slots - 1; i >= 0; i--)
                    {
                        Contract o = board.Offers[i];
                        if (o == null || o.Premium == 0 || o.From != hv) continue;
                        if (ShortFlightsReject(c, o)) continue;
                        // A local offer must pay at least 1.25 times the base price for 100
                        // passengers. With premium 10,000, the base price must be at most 8,000 in
                        // integer arithmetic.
                        if (w.ContractBasePrice(o.From, o.To, 100) > o.Premium * 8L / 10L) continue;
                        if (!TutorialLimitOk(c, src)) continue;
                        // The scan stops after the first offer that passes the checks, whether or
                        // not TakeOrder succeeds.
                        TakeOrder(c, board, src, cityIndex, i, plane, hourv); break;
                    }
                }
                else
                {
                    // Nearest reachable offer within the source's distance limits.
                    int best = -1, bestDist = int.MaxValue;
                    for (int i = ContractBoard.Slots - 1; i >= 0; i--)
                    {
                        Contract o = board.Offers[i];
                        if (o == null || o.Premium == 0) continue;
                        // The plane must be able to fly from its free point to the offer's start
                        // before hour 47.
                        if (hourv + w.FlightHours(hv, o.From, plane.Speed) >= 47) continue;   // cap at 47 h
                        int d = w.Distance(hv, o.From);
                        // Strict comparison on a downward scan, so among equally near offers the
                        // highest slot index wins.
                        if (d < bestDist && !ShortFlightsReject(c, o)) { bestDist = d; best = i; }
                    }
                    // Travel Agency example: under 15000 km always, 6000 km or more only if free
                    // before hour 34, 3000 km or more only before hour 24. Distances are compared
                    // at 1000 units per km.
                    if (best >= 0 && bestDist < limits.MaxKm * 1000 &&
                        !(bestDist >= limits.MidKm * 1000 && hourv >= 34) &&
                        !(bestDist >= limits.NearKm * 1000 && hourv >= 24))
                    {
                        Contract o = board.Offers[best];
                        // Unlike the local passes, here the premium only has to cover the full
                        // base price.
                        if (w.ContractBasePrice(o.From, o.To, 100) <= o.Premium && TutorialLimitOk(c, src))
                            TakeOrder(c, board, src, cityIndex, best, plane, hourv);
                    }
                }
            }
    }

    /// <summary>
    /// Accepts one passenger offer and appends it to the plane's plan at the given relative hour.
    /// It returns false when the plan has no free entry or neither acceptance path yields an id.
    /// </summary>
    static bool TakeOrder(Ctx c, ContractBoard board, OfferSource src, int cityIndex, int slot, Plane plane, int hour)
    {
        World w = c.W; Player p = c.P;
        if (!RobotShortcuts.HasFreeEntries(plane, 1)) return false;
        OfferBoard b = src switch { OfferSource.TravelAgency => OfferBoard.TravelAgency, OfferSource.LastMinute => OfferBoard.LastMinute, _ => OfferBoard.Branch };
        var ac = new AcceptContractCommand(p.Index, b, slot, cityIndex) { IgnoreOpeningHours = true };
        // If the command fails, abroad offers fall back to a direct foreign acceptance. An id of 0
        // from either path means nothing was taken.
        int id = w.Execute(ac).Ok ? ac.ContractId
            : src == OfferSource.Abroad ? RobotShortcuts.AcceptForeignContract(w, p, cityIndex, slot) : 0;
        if (id == 0) return false;
        // A relative hour of 30 becomes tomorrow at 6:00.
        RobotShortcuts.AppendFlight(w, p, plane, FlightKinds.Order, id, w.Clock.Date + hour / 24, hour % 24, -1, true);
        ContractUsage.UpdateContracts(w, p);
        RobotShortcuts.DelayFlightsIfNecessary(w, p);
        // The slot is read again after acceptance; Short prints "?" if it is now empty.
        c.Log($"takes order {src} {Short(w, board.Offers[slot])} for {plane.Name}");
        return true;
    }

    static string Short(World w, Contract o) => o == null ? "?" : ContractUsage.CityPair(w, o.From, o.To);

    /// <summary>
    /// Mirrors TakeOrders for freight, with a fixed 71-hour horizon and tons-based trip counts. A
    /// cityIndex below 0 means the home freight office, where zero-premium offers are also open.
    /// </summary>
    static void TakeCargo(Ctx c, FreightBoard board, int cityIndex)
    {
        World w = c.W; Player p = c.P;
        // MuchFreight on slot 2 lets a freight offer fall short of cost by up to 150,000.
        long extra = c.Has(RobotFeature.MuchFreight) && c.Slot == 2 ? 150_000 : 0;
        bool atStart = cityIndex < 0;
        bool free = c.Has(RobotFeature.FreeFreight);
        foreach (Plane plane in p.Planes.ToList())
        {
            // Capacity is a tenth of the seat count in tons per trip; planes with fewer than 10
            // seats take no freight.
            int seat = plane.Seats / 10; if (seat <= 0) continue;
            for (int loop = 0; loop <= 2; loop++)
            {
                FreePoint(w, p, plane, out int hv, out int hourv);
                if (hourv < 0 || hourv >= 71) continue;        // cargo horizon check is strictly below 71
                if (loop < 2)
                {
                    for (int i = FreightBoard.Slots - 1; i >= 0; i--)
                    {
                        FreightContract o = board.Offers[i];
                        if (o == null || !IsOpen(o, atStart) || o.From != hv) continue;
                        // Estimated trips, one more than the exact ceiling when tons divide
                        // evenly: 30 tons at 12 per trip gives 3.
                        long trips = o.Tons / seat + 1;
                        // The local test prices each trip twice. With a base price of 5000 and 3
                        // trips, 30000 must not exceed 80 % of the premium plus any extra.
                        // FreeFreight always takes zero-premium offers.
                        if (w.ContractBasePrice(o.From, o.To, 100) * 2L * trips
                            <= o.Premium * 8L / 10L + extra
                            || (free && o.Premium == 0)) { TakeFreight(c, board, cityIndex, i, plane, hourv); break; }
                    }
                }
                else
                {
                    // lastFallback holds the distance of the last candidate examined, so each
                    // round picks the nearest offer strictly farther than that. repos counts
                    // successful takes.
                    int lastFallback = 0, repos = 0;
                    while (true)
                    {
                        int best = -1, dist = int.MaxValue;
                        for (int i = FreightBoard.Slots - 1; i >= 0; i--)
                        {
                            FreightContract o = board.Offers[i];
                            if (o == null || !IsOpen(o, atStart)) continue;
                            if (hourv + w.FlightHours(hv, o.From, plane.Speed) >= 47) continue;
                            int d = w.Distance(hv, o.From);
                            // Offers at exactly the same distance as an already examined candidate
                            // are skipped in later rounds.
                            if (d < dist && d > lastFallback) { dist = d; best = i; }
                        }
                        if (best < 0) break;
                        lastFallback = dist;
                        // Distance bands, 15000 / 6000 / 3000 km at hours 58 and 48, are tighter
                        // late in the horizon. A candidate that is too far still raises
                        // lastFallback, so the next round looks farther out.
                        if (dist >= 15000000 || (dist >= 6000000 && hourv >= 58) || (dist >= 3000000 && hourv >= 48)) continue;
                        FreightContract pick = board.Offers[best];
                        long trips = pick.Tons / seat + 1;
                        // Here cost is the base price per trip plus the positioning leg from the
                        // free point. Rejection is skipped only for FreeFreight with a zero
                        // premium.
                        if (w.ContractBasePrice(pick.From, pick.To, 100) * trips + w.ContractBasePrice(hv, pick.From, 100) > pick.Premium + extra
                            && (!free || pick.Premium != 0)) continue;
                        // With FixCargoFreePoint, a successful take moves the search to the new
                        // free point, stopping after six takes or past the horizon. Without it,
                        // the search keeps going from the old point.
                        if (TakeFreight(c, board, cityIndex, best, plane, hourv) && w.AI.Options.FixCargoFreePoint)
                        {
                            if (++repos >= 6) break;
                            FreePoint(w, p, plane, out hv, out hourv);
                            if (hourv < 0 || hourv >= 71) break;
                            lastFallback = 0;
                        }
                    }
                }
            }
        }
    }

    // Freight office offers accept a zero premium; branch offers need a positive one.
    static bool IsOpen(FreightContract o, bool office) =>
        office ? o.Premium >= 0 : o.Premium > 0;

    /// <summary>
    /// Accepts one freight offer and appends one freight flight per trip. The caller must ensure
    /// Seats / 10 is positive.
    /// </summary>
    static bool TakeFreight(Ctx c, FreightBoard board, int cityIndex, int slot, Plane plane, int hour)
    {
        World w = c.W; Player p = c.P;
        FreightContract o = board.Offers[slot];
        int seat = plane.Seats / 10;
        // Exact ceiling of tons over capacity, at least 1: 30 tons at 12 gives 3 trips, and 0 tons
        // gives 1.
        int trips = (o.Tons + seat - 1) / seat; if (trips <= 0) trips = 1;
        // Two free plan entries are required for each trip.
        if (!RobotShortcuts.HasFreeEntries(plane, trips * 2)) return false;
        OfferBoard b = cityIndex < 0 ? OfferBoard.FreightOffice : OfferBoard.BranchFreight;
        var ac = new AcceptFreightCommand(p.Index, b, slot, cityIndex);
        // A failed command falls back to direct foreign acceptance for branch boards only.
        int id = w.Execute(ac).Ok ? ac.FreightId
            : cityIndex >= 0 ? RobotShortcuts.AcceptForeignFreight(w, p, cityIndex, slot) : 0;
        if (id == 0) return false;
        for (int i = 0; i < trips; i++)
        {
            // Every trip is queued at the same start hour. The delay call after each one spaces
            // them out in the plan.
            RobotShortcuts.AppendFlight(w, p, plane, FlightKinds.Freight, id, w.Clock.Date + hour / 24, hour % 24, -1, true);
            RobotShortcuts.DelayFlightsIfNecessary(w, p);
        }
        c.Log($"takes cargo {ContractUsage.CityPair(w, o.From, o.To)} {o.Tons}t in {trips} trips for {plane.Name}");
        return true;
    }

    // ----- 127–129 Board ---------------------------------------------------------

    public static int ProtectionBit(SabotageFamily f, int severity) => (f, severity) switch
    {
        (SabotageFamily.Plane, 1 or 2) => 6, (SabotageFamily.Plane, 3 or 4) => 7,
        (SabotageFamily.Plane, _) => -1,
        (SabotageFamily.Office, 1 or 3) => 0, (SabotageFamily.Office, 4) => 2, (SabotageFamily.Office, 2) => 1,
        (SabotageFamily.Office, _) => -1,
        (_, 1 or 5) => 8, (_, 2 or 3) => 5, (_, 4) => 3,
        _ => -1,
    };

    /// <summary>
    /// Chooses a victim, checks the robot's own exposure, raises saboteur trust, picks one family
    /// and severity, drops choices the victim's security already covers, and places what is left.
    /// WorkCountdown is finally set to SabotageBusyTicks; the early returns keep the value set
    /// before the checks.
    /// </summary>
    static void Sabotage(Ctx c)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S;
        IRivalActions immunities = c.R;
        int slot = c.Slot, date = w.Clock.Date;
        bool extreme = c.Has(RobotFeature.ExtremeSabotage);
        int target = c.Dislike;
        // With no disliked rival, a random player is tried always under ExtremeSabotage or for
        // slot 0, and otherwise only when Rand(3) returns 0.
        if (target == -1 && (extreme || c.Rnd.Rand(3) == 0 || slot == 0))
        {
            target = c.Rnd.Rand(4);
            // Under ExtremeSabotage, a draw that hits itself or an eliminated player is replaced
            // by the active player with the highest mission rating, which may be the robot itself.
            if (extreme && (target == slot || w.Players[target].IsOut))
            {
                IMissionRule rules = w.Rules.Get<IMissionRule>();
                long best = -9999;
                for (int i = 0; i < Player.Count; i++)
                {
                    if (w.Players[i].IsOut) continue;
                    long rating = rules.Rating(w, w.Players[i], false);
                    if (rating > best) { best = rating; target = i; }
                }
            }
            // Self or eliminated targets fall back to -1, which blocks the plot below.
            if (target == slot || w.Players[target].IsOut) target = -1;
        }
        r.WorkCountdown = c.Work(RobotAction.Sabotage);
        // Suspicion below 100, own image above -500 and no pending sabotage.
        int warningLevel = immunities.SuspicionLevel(w, p);
        if (warningLevel >= 100 || p.Image <= -500
                || immunities.HasPendingSabotage(w, p)) return;
        // The plot goes ahead on two of every three days by the (date + slot) rhythm, and
        // otherwise by chance or ExtremeSabotage. Warnings must stay below 80; slot 1 may go up to
        // 89 on every fourth day when rich with little credit. Human victims need MuchSabotage.
        if (!(((date + slot) % 3 != 0 || extreme || c.Rnd.Rand(4) == 0 || (slot == 0 && c.Rnd.Rand(2) == 0))
              && target != -1 && target != slot
              && (warningLevel < 80 || (warningLevel < 90 && p.Credit < 1000000L && p.Money > 3000000L && slot == 1 && (date & 3) == 0))
              && (w.Players[target].IsComputer || c.Has(RobotFeature.MuchSabotage))))
            return;
        Player victim = w.Players[target];
        // Each plot that gets this far raises trust by one, capped at 4.
        int trustLvl = System.Math.Min(4, immunities.SaboteurTrust(w, p) + 1);
        immunities.SetSaboteurTrust(w, p, trustLvl);

        int planeAct = 0, officeAct = 0, specialAct = 0;
        int planeTarget = 0, specialTarget = 0;
        int blockedChoices = 0;
        int tries = 2 + (extreme ? 3 : 0);
        // The hour does not change inside the loop, so every try uses the same family. Tries after
        // the second, reached only under ExtremeSabotage, lower the level with a random draw.
        for (int t = 1; t <= tries; t++)
        {
            switch (w.Clock.Hour % 3)
            {
                case 0:   // plane action: victim has >= 1 plane
                    if (victim.Planes.Count > 0)
                    {
                        planeAct = System.Math.Min(4, trustLvl);
                        if (t > 2 && planeAct > 0) planeAct = c.Rnd.Rand(planeAct);
                        // Slot 0 caps the plane level at 2 in two of three cases; slot 2 caps it
                        // at 3.
                        if (slot == 0 && c.Rnd.Rand(3) != 0) planeAct = System.Math.Min(planeAct, 2);
                        if (slot == 2 && c.Rnd.Rand(3) != 0) planeAct = System.Math.Min(planeAct, 3);
                        planeTarget = RandomPlaneId(c, victim);
                    }
                    break;
                case 1:   // office action
                    officeAct = System.Math.Min(4, trustLvl);
                    if (t > 2 && officeAct > 0) officeAct = c.Rnd.Rand(officeAct);
                    if (slot == 0 && c.Rnd.Rand(3) != 0) officeAct = 1;
                    if (slot == 2 && c.Rnd.Rand(3) != 0) officeAct = System.Math.Min(officeAct, 3);
                    // Level 1 becomes 2 half the time. PersonalActFor then turns 2 back into 1 if
                    // the victim lacks item 0.
                    if (officeAct == 1 && c.Rnd.Rand(2) == 0) officeAct++;   // 50/50
                    officeAct = PersonalActFor(officeAct, victim);
                    break;
                default:  // personal action
                    if (victim.Planes.Count > 0)
                    {
                        specialAct = System.Math.Min(5, trustLvl);
                        if (t > 2 && specialAct > 0) specialAct = c.Rnd.Rand(specialAct);
                        if (slot == 0 && c.Rnd.Rand(3) != 0) specialAct = 1;
                        // Only level 5 of the personal family names a plane.
                        if (specialAct == 5) specialTarget = RandomPlaneId(c, victim);
                    }
                    break;
            }
            if (Blocked(victim, SabotageFamily.Plane, ref planeAct)) blockedChoices++;
            if (Blocked(victim, SabotageFamily.Office, ref officeAct)) blockedChoices++;
            if (Blocked(victim, SabotageFamily.Special, ref specialAct)) blockedChoices++;
            // The loop ends once any family has a non-zero level left.
            if (planeAct != 0 || officeAct != 0 || specialAct != 0) break;
        }
        bool placed = false;
        placed |= Place(c, victim, SabotageFamily.Plane, planeAct, planeTarget);
        placed |= Place(c, victim, SabotageFamily.Office, officeAct, 0);
        placed |= Place(c, victim, SabotageFamily.Special, specialAct, specialAct == 5 ? specialTarget : 0);
        // The blocked notice is published only when something was blocked and nothing got placed.
        if (blockedChoices > 0 && !placed)
            w.Events.Publish(new RobotSabotageDecided { Robot = p, Target = victim, Blocked = true });
        // If the plot came to nothing after at least two blocked choices on an even day, the robot
        // takes the bolt cutter when available and queues Security2 in the second queue slot.
        if (!placed && planeAct == 0 && officeAct == 0 && specialAct == 0 && blockedChoices >= 2 && (date & 1) == 0
            && immunities.BoltCutterAvailable(w) && RobotRooms.Exists(w, RoomIds.Security) && immunities.TakeBoltCutter(w, p))
            r.Queue[1] = RobotAction.Security2;
        r.WorkCountdown = w.AI.Tuning.SabotageBusyTicks;
    }

    /// <summary>
    /// Turns office level 2 into level 1 when the victim has no item 0; every other level passes
    /// through.
    /// </summary>
    public static int PersonalActFor(int act, Player victim) =>
        act == 2 && !victim.HasItem(0) ? 1 : act;

    // Random plane id from the victim's current list.
    static int RandomPlaneId(Ctx c, Player victim)
    {
        // The list may be empty, in which case plane id 0 is returned.
        var planes = victim.Planes.ToList();
        return planes.Count == 0 ? 0 : planes[c.Rnd.Rand(planes.Count)].Id;
    }

    /// <summary>
    /// Returns true and zeroes the level when the victim's SecurityFlags has the bit for this
    /// family and level. A level of 0 or a level without a protection bit passes through unchanged.
    /// </summary>
    static bool Blocked(Player victim, SabotageFamily f, ref int severity)
    {
        if (severity == 0) return false;
        int bit = ProtectionBit(f, severity);
        if (bit < 0 || (victim.SecurityFlags & (1 << bit)) == 0) return false;
        severity = 0;          // security knows the plot; try the others
        return true;
    }

    /// <summary>
    /// A level of 0 or less places nothing and publishes no event. Otherwise the rival rules
    /// decide, and the outcome is both published and logged.
    /// </summary>
    static bool Place(Ctx c, Player victim, SabotageFamily f, int severity, int planeId)
    {
        if (severity <= 0) return false;
        bool placed = c.R.PlaceSabotage(c.W, c.P, victim, f, severity, planeId);
        c.W.Events.Publish(new RobotSabotageDecided { Robot = c.P, Target = victim, Family = f, Severity = severity, Placed = placed });
        c.Log($"sabotage {f} {severity} against P{victim.Index}: {(placed ? "placed" : "refused")}");
        return placed;
    }

    static void Security(Ctx c)
    {
        // The visit to security is handled by ItemSystems with the call's random generator.
        ItemSystems.RobotVisitSecurity(c.W, c.P, c.Rnd);
        c.S.WorkCountdown = c.Work(RobotAction.Security);
    }

    static void Security2(Ctx c)
    {
        c.R.CutSecurityPower(c.W, c.P);
        c.S.WorkCountdown = c.Work(RobotAction.Security2);
    }

    // ----- dispatch --------------------------------------------------------------

    public static void Execute(World w, Player p)
    {
        // Human and eliminated players are ignored, and their current action is left unchanged.
        if (!p.IsComputer || p.IsOut) return;
        RobotState r = p.Robot;
        var c = new Ctx(w, p);
        // Every handler below reads this action; it is cleared only at the end, or by the
        // duplicate guard.
        RobotAction action = r.Current;
        // Duplicate guard: same recorded date, time and action code.
        if (r.LastExecDate == w.Clock.Date && r.LastExecTime == w.Clock.Time && r.LastExecAction == action)
        {
            // An exact repeat clears the action without running it, so it cannot execute twice.
            r.Current = RobotAction.None;
            return;
        }
        r.LastExecDate = w.Clock.Date; r.LastExecTime = w.Clock.Time; r.LastExecAction = action;

        // The disliked rival is chosen before dispatch because Bank, Sabotage, Board, Office and
        // Advertising read c.Dislike.
        PickDislikedRival(c);
        MaybePhoneHuman(c, action);
        r.ActionsExecuted++;
        r.ActionCounts[(int)action]++;
        c.Log("executes " + action);

        switch (action)
        {
            // Idle robots wait two ticks.
            case RobotAction.None: r.WorkCountdown = 2; break;
            // The start of the day runs the same handler as an office visit.
            case RobotAction.StartDay:
            case RobotAction.Office: Office(c); break;
            case RobotAction.Personnel: r.TimePersonnel = w.Clock.Time; r.WorkCountdown = c.Work(action); break;
            case RobotAction.Broker: Broker(c); break;
            case RobotAction.Petrol: Petrol(c); break;
            case RobotAction.Sabotage: Sabotage(c); break;
            case RobotAction.Bank: Bank(c); break;
            case RobotAction.EmitShares: RobotShortcuts.EmitShares(c); r.WorkCountdown = c.Work(action); break;
            case RobotAction.Mechanic: Mechanic(c); break;
            case RobotAction.Nasa: Nasa(c); break;
            case RobotAction.Kiosk: case RobotAction.Ricks: case RobotAction.Telescope: r.WorkCountdown = c.Work(action); break;
            case RobotAction.Museum: MuseumBigPlane(c); break;
            case RobotAction.BuyUsedPlane: BuyUsedPlane(c); break;
            case RobotAction.DutyFree: DutyFree(c); break;
            case RobotAction.LastMinute: Agent(c, OfferSource.LastMinute); break;
            case RobotAction.TravelAgency: Agent(c, OfferSource.TravelAgency); break;
            case RobotAction.Cargo: CargoOffice(c); break;
            case RobotAction.Board: Board(c); break;
            case RobotAction.RouteBox: RouteBox(c); break;
            case RobotAction.Security: Security(c); break;
            case RobotAction.Security2: Security2(c); break;
            case RobotAction.Designer: Designer(c); break;
            case RobotAction.Advertising: Advertising(c); break;
            case RobotAction.RaiseMoney: r.WorkCountdown = c.Work(action); break;
        }

        // Index 2 halves any countdown above 2, so 9 becomes 4. The speed features below can halve
        // or quarter it again: 20 becomes 10, then 2 under WorkVeryQuick.
        if (p.Index == 2 && r.WorkCountdown > 2) r.WorkCountdown /= 2;
        if (c.Has(RobotFeature.WorkVeryQuick) && r.WorkCountdown > 4) r.WorkCountdown /= 4;
        else if (c.Has(RobotFeature.WorkQuick) && r.WorkCountdown > 2) r.WorkCountdown /= 2;

        // Every plane's plan is checked after each action, since handlers may have appended or
        // changed flights.
        foreach (Plane plane in p.Planes.ToList())
            FlightPlanner.Check(w, p, plane, true, true);
        r.Current = RobotAction.None;
    }

    /// <summary>
    /// Picks one active player with negative sympathy uniformly at random into c.Dislike, leaving
    /// -1 when there is none.
    /// </summary>
    static void PickDislikedRival(Ctx c)
    {
        World w = c.W; Player p = c.P;
        int enemies = 0;
        for (int i = 0; i < Player.Count; i++)
            if (p.Sympathy[i] < 0 && !w.Players[i].IsOut) enemies++;
        // With no candidates, one draw is still consumed.
        if (enemies == 0) { c.Rnd.Rand(2); return; }
        // Picks the k-th candidate: with candidates 1 and 3 and k = 2, the result is 3.
        enemies = c.Rnd.Rand(enemies) + 1;
        for (int i = 0; i < Player.Count; i++)
            if (p.Sympathy[i] < 0 && !w.Players[i].IsOut && --enemies == 0) { c.Dislike = i; return; }
    }

    // MaybePhoneHuman: one random-4, human targets only.
    static void MaybePhoneHuman(Ctx c, RobotAction action)
    {
        // Draws one of the four player indices. Computer players, including the robot itself, and
        // eliminated or unreachable players end the check.
        World w = c.W; Player p = c.P;
        int rival = c.Rnd.Rand(4);
        Player h = w.Players[rival];
        if (h.IsComputer || h.IsOut || !c.R.CanPhone(w, h)) return;
        bool friend = p.Cooperates[rival];
        // Calls a partner it now dislikes (sympathy below -20), or a non-partner it likes (above
        // 50) when CalledPlayer is still 0.
        if (!((friend && p.Sympathy[rival] < -20) || (!friend && p.Sympathy[rival] > 50 && c.S.CalledPlayer == 0))) return;
        // Outside the start of the day, a call needs the robot's mobile phone.
        if (action != RobotAction.StartDay && !c.R.HasMobilePhone(w, p)) return;
        // CalledPlayer is set only when the callee is the local player.
        if (rival == w.LocalPlayer) c.S.CalledPlayer = 2;
        w.Events.Publish(new RobotPhoneCall(p, h));
    }

    static void Office(Ctx c)
    {
        // Decides route mode, saving goals, abroad orders, strike end and luxury spending, then
        // stamps TimeOffice and the countdown.
        World w = c.W; Player p = c.P; RobotState r = c.S;
        int date = w.Clock.Date;
        int slot = c.Slot;

        if (!r.RouteMode)
        {
            // (slot + 3) % 4 is the previous slot: slot 0 looks at player 3.
            Player neighbour = w.Players[(slot + 3) % 4];
            // Computer neighbours report 0 or 1 from their route mode; humans report their
            // RouteUsage value.
            int neighbourMode = neighbour.IsComputer ? (neighbour.Robot.RouteMode ? 1 : 0) : neighbour.RouteUsage;
            // Route mode is considered with SuggestRoutes, after day slot + 30 with more than six
            // planes, or after day slot + 15 when the neighbour is in route mode or its usage
            // exceeds 20.
            if (c.Has(RobotFeature.SuggestRoutes) || (date > slot + 30 && p.Planes.Count > 6)
                || (date > slot + 15 && (neighbourMode == 1 || neighbourMode > RobotExecutor.OwnStakeTargetPercent)))
            {
                int licensed = p.LicensedRouteCount;
                if (p.Image < 150)
                {
                    r.WantsRoutes = true;
                    // With low image the robot only wants routes, unless the local ConnectFlags
                    // have more set bits than its slot number.
                    if (Bits(w.Local.Counters.ConnectFlags) > slot) r.RouteMode = true;
                }
                else if (licensed > 2) r.RouteMode = true;
            }
            if (c.Has(RobotFeature.ForceRoutes)) r.RouteMode = true;
            if (r.RouteMode) c.Log("switches to route mode");
        }
        // The condition holds in route mode and otherwise whenever image is above -100.
        if ((p.Image > -100 && !r.RouteMode) || (p.Image > 100 || r.RouteMode))
        {
            int crowded = 0;
            int planes = p.Planes.Count;
            foreach (Player q in w.Players)
                if (!q.IsOut && q != p && planes <= q.Planes.Count) crowded++;
            bool notRocket = !r.SavingForRocket;
            // With FixSavingPrecedence, rocket saving blocks all three crowding rules; without it,
            // it blocks only the first.
            if (w.AI.Options.FixSavingPrecedence
                    ? notRocket && (crowded >= 3 || (crowded >= 2 && slot == 2) || (crowded >= 1 && slot == 0))
                    : (notRocket && crowded >= 3) || (crowded >= 2 && slot == 2) || (crowded >= 1 && slot == 0))
                r.SavingForPlane = true;
            // Also saves for a plane when the disliked rival has at least two more planes.
            if (notRocket && c.Dislike >= 0 && planes + 2 <= w.Players[c.Dislike].Planes.Count)
                r.SavingForPlane = true;
            // With Nasa and more than three planes, rocket flags not ahead of the disliked rival
            // switch saving from plane to rocket.
            if (c.Dislike >= 0 && planes > 3
                && p.Counters.RocketFlags <= w.Players[c.Dislike].Counters.RocketFlags && c.Has(RobotFeature.Nasa))
            { r.SavingForPlane = false; r.SavingForRocket = true; }
        }
        // Under MuchFreight, abroad orders wait until after hour 9.
        if (!r.RouteMode && c.Has(RobotFeature.Abroad) && (!c.Has(RobotFeature.MuchFreight) || w.Clock.Hour > 9))
            AbroadOrders(c);
        if (p.StrikeRunning && c.Rnd.Rand(6) == 0)
        {
            // When Rand(6) returns 0 during a strike, the strike is ended at once and published
            // with value 3.
            p.StrikeHours = 0; p.StrikeEndCountdown = 0;
            w.Events.Publish(new StrikeEnded(p, 3));
        }
        if (c.Has(RobotFeature.Luxury) && p.Planes.Count > 0 && p.Money > 200000L) Luxury(c);
        r.TimeOffice = w.Clock.Time; r.WorkCountdown = c.Work(RobotAction.Office);
    }

    static int Bits(int v)
    {
        // Clears the lowest set bit each round, so the count equals the set bits: 0b1011 gives 3.
        int count = 0;
        for (; v != 0; v &= v - 1) count++;
        return count;
    }

    static void Luxury(Ctx c)
    {
        Player p = c.P; long m = p.Money;
        // The chance of spending rises with cash: always above 25M, on Rand(2) == 0 above 15M, on
        // Rand(3) == 0 above 2.5M, and otherwise on Rand(5) == 0.
        if (!(m > 25000000L ? true : m > 15000000L ? c.Rnd.Rand(2) == 0
            : m > 2500000L ? c.Rnd.Rand(3) == 0 : c.Rnd.Rand(5) == 0)) return;
        // One step, plus one per full 10M above 10M: money of 25M gives 3 steps.
        long equipAmt = 1 + (m > 10000000L ? m / 10000000L : 0);
        int[] types = { 0, 2, 3, 4, 5, 6, 7 };   // type 1 is never bought
        // Cash is read once before the loop, so all steps are granted even as bookings reduce it.
        for (long day = 0; day < equipAmt; day++)
        {
            bool done = false;
            // Each step tries up to three random planes with four random types each; types already
            // at 2 are skipped. Every step that succeeds books LuxuryStepPrice under code 2110.
            for (int loop = 0; loop < 3 && !done; loop++)
            {
                var planes = p.Planes.ToList();
                if (planes.Count == 0) return;
                Plane plane = planes[c.Rnd.Rand(planes.Count)];
                for (int item = 0; item < 4 && !done; item++)
                {
                    int type = types[c.Rnd.Rand(types.Length)];
                    if (plane.EquipmentTarget[type] >= 2) continue;
                    plane.EquipmentTarget[type]++;
                    p.Book(-LuxuryStepPrice, 2110, plane.Name);
                    done = true;
                }
            }
        }
    }

    /// <summary>
    /// A broker visit may, when Rand(8) returns 0, raise one random equipment target on one random
    /// plane. The raise needs a type other than 1 that is still below 2; the TravelHolding feature
    /// disables this.
    /// </summary>
    static void Broker(Ctx c)
    {
        Player p = c.P;
        if (p.Planes.Count > 0 && !c.Has(RobotFeature.TravelHolding) && c.Rnd.Rand(8) == 0)
        {
            var list = p.Planes.ToList();
            Plane plane = list[c.Rnd.Rand(list.Count)];
            int type = c.Rnd.Rand(8);                  // apparatus=1 can never be ordered
            if (type != 1 && plane.EquipmentTarget[type] < 2) plane.EquipmentTarget[type]++;
        }
        c.S.WorkCountdown = c.Work(RobotAction.Broker);
    }

    /// <summary>
    /// With Tanks, buys normal kerosene when w.Kerosene is below 500 and cash exceeds 1M, keeping a
    /// reserve of 2.5M, 2M or 1.5M by the same value.
    /// </summary>
    static void Petrol(Ctx c)
    {
        World w = c.W; Player p = c.P;
        if (c.Has(RobotFeature.Tanks))
        {
            long minPrice = 0;
            int pricePerBarrel = Player.PricePerBarrel(w.Kerosene, KeroseneKind.Normal);
            if (w.Kerosene < 500 && p.Money > 1000000L && pricePerBarrel > 0)
            {
                minPrice = w.Kerosene >= 400 ? 2500000 : w.Kerosene >= 350 ? 2000000 : 1500000;
                // Example: w.Kerosene 420, money 4,000,000 and 500 per barrel buy (4,000,000 -
                // 2,500,000) / 500 = 3000, limited by free tank space.
                long tons = (p.Money - minPrice) / pricePerBarrel;
                tons = System.Math.Min(tons, p.Tank - p.TankContents);
                if (tons > 0L)
                    w.Execute<BuyKeroseneCommand>(new BuyKeroseneCommand(p.Index, KeroseneKind.Normal, (int)System.Math.Min(tons, int.MaxValue)));
            }
        }
        c.S.WorkCountdown = c.Work(RobotAction.Petrol);
    }

    static void Mechanic(Ctx c)
    {
        World w = c.W; Player p = c.P;
        if (c.Has(RobotFeature.RepairPlanes))
        {
            // m is a budget used only to size the targets; no money is booked here. It is shared
            // across planes in list order, so earlier planes get more.
            long m = System.Math.Min(int.MaxValue, p.Money);
            foreach (Plane plane in p.Planes.ToList())
            {
                // The target starts 19 above the worst recorded condition, capped at 100. Each 3M
                // of budget adds 15 while below 92, and each 300k adds 3.
                plane.TargetCondition = System.Math.Min(plane.WorstCondition + 19, 100);
                while (plane.TargetCondition < 100 && m > 300000L)
                {
                    if (m > 3000000L && plane.TargetCondition < 92)
                    { plane.TargetCondition = System.Math.Min(plane.TargetCondition + 15, 100); m -= 3000000L; }
                    else
                    { plane.TargetCondition = System.Math.Min(plane.TargetCondition + 3, 100); m -= 300000L; }
                }
            }
            w.Execute<SetMechModeCommand>(new SetMechModeCommand(p.Index, 3));
        }
        else if (c.Has(RobotFeature.GoodPlanes))
        {
            foreach (Plane plane in p.Planes.Items)
                plane.TargetCondition = System.Math.Min(plane.TargetCondition + 3, 100);
            w.Execute<SetMechModeCommand>(new SetMechModeCommand(p.Index, 3));
        }
        else
        {
            // Without repair features, targets rise by 2 per visit, capped at 70 for slot 3.
            int cap = c.Slot == 3 ? 70 : 100;
            foreach (Plane plane in p.Planes.Items)
                plane.TargetCondition = System.Math.Min(plane.TargetCondition + 2, cap);
            // Mode 2 is switched to 3; any other mode is left alone.
            if (p.MechMode == 2) w.Execute<SetMechModeCommand>(new SetMechModeCommand(p.Index, 3));
        }
        if (w.AI.Options.FixMechanicVisitTime) c.S.WorkCountdown = w.AI.Tuning.MechanicFixedTicks;
    }

    static void Nasa(Ctx c)
    {
        World w = c.W; Player p = c.P;
        // Space parts are bought only at difficulty 5 or 20. A non-negative result ends rocket
        // saving.
        if (w.Difficulty == 5 || w.Difficulty == 20)
            if (ItemSystems.RobotBuySpacePart(w, p) >= 0) c.S.SavingForRocket = false;
        c.S.WorkCountdown = c.Work(RobotAction.Nasa);
    }

    static void DutyFree(Ctx c)
    {
        World w = c.W; Player p = c.P;
        // A laptop is given after day 7 when none was sold today, the robot's laptop quality is
        // below 4 and cash exceeds 100000.
        if (!c.R.LaptopSoldToday(w) && c.R.LaptopQuality(w, p) < 4 && w.Clock.Date > 7 && p.Money > 100000L)
            c.R.GiveLaptop(w, p);
        // A phone is given from day slot + 1 on, when the robot has none and cash exceeds 100000.
        if (!c.R.HasMobilePhone(w, p) && w.Clock.Date > c.Slot && p.Money > 100000L)
            c.R.GiveMobilePhone(w, p);
        c.S.WorkCountdown = c.Work(RobotAction.DutyFree);
    }

    static void Designer(Ctx c)
    {
        World w = c.W; Player p = c.P;
        // The mission design may be null or not buildable, in which case nothing is bought.
        PlaneDesign d = w.AI.MissionDesign;
        if (c.Has(RobotFeature.DesignerBuy) && d != null && d.IsBuildable(w.DesignCatalog))
        {
            long cost = d.Stats(w.DesignCatalog).Cost;
            // Cost is computed once and money is re-read on each check. Up to 50 planes are bought
            // while more than 6M would remain, stopping at the first failed command.
            for (int k = 50; p.Money - cost > 6000000L && k-- > 0; )
                if (!w.Execute(new BuyDesignedPlaneCommand(p.Index, d, 1)).Ok) break;
        }
        c.S.WorkCountdown = c.Work(RobotAction.Designer);
    }

    static void MuseumBigPlane(Ctx c)
    {
        // Buys a used plane whose range meets NeedsBiggerPlane, then uses MuseumBusyTicks as the
        // countdown. If no bigger plane is needed, or the robot hoards money, it returns early
        // with the normal museum work time.
        World w = c.W; Player p = c.P; RobotState r = c.S;
        w.Execute<EnterMuseumCommand>(new EnterMuseumCommand(p.Index));
        if (r.NeedsBiggerPlane <= 0 || c.Has(RobotFeature.HoardMoney)) { r.WorkCountdown = c.Work(RobotAction.Museum); return; }
        // With FixMuseumMultiBuy, the loops stop after one purchase and skip buying at the plane
        // cap. Without it, several planes may be bought in the three passes.
        bool oneBuy = w.AI.Options.FixMuseumMultiBuy;
        bool bought = false;
        for (int loop = 0; loop < 3 && !(oneBuy && bought); loop++)
            for (int i = 0; i < w.UsedPlanes.Length && !(oneBuy && bought); i++)
            {
                Plane u = w.UsedPlanes[i]; if (u == null) continue;
                if (oneBuy && RobotPlanner.PlaneCapReached(w, p, true)) continue;
                // Candidates must be built after 1960, be above 40 condition, cost less than cash
                // plus 1,000,000 and reach the needed range.
                if (u.BuildYear > 1960 && u.Condition > 40 && u.MarketValue < p.Money + 1000000
                    && u.Range >= r.NeedsBiggerPlane && BuyOffer(c, i)) { r.NeedsBiggerPlane = 0; bought = true; }
            }
        r.WorkCountdown = w.AI.Tuning.MuseumBusyTicks;
    }

    static void BuyUsedPlane(Ctx c)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S;
        w.Execute<EnterMuseumCommand>(new EnterMuseumCommand(p.Index));
        // Buys at most one used plane: built after 1950, above 65 condition, costing less than
        // cash minus 1,000,000, and only below the plane cap.
        if (!RobotPlanner.PlaneCapReached(w, p, true))
            for (int i = 0; i < w.UsedPlanes.Length; i++)
            {
                Plane u = w.UsedPlanes[i]; if (u == null) continue;
                if (u.BuildYear > 1950 && u.Condition > 65 && u.MarketValue < p.Money - 1000000 && BuyOffer(c, i))
                { r.SavingForPlane = false; break; }
            }
        r.WorkCountdown = c.Work(RobotAction.BuyUsedPlane);
    }

    /// <summary>
    /// Buys the used plane in the given slot and finds it by comparing plane ids before and after.
    /// If none is new, success is still reported without setup.
    /// </summary>
    static bool BuyOffer(Ctx c, int slot)
    {
        World w = c.W; Player p = c.P;
        var before = new System.Collections.Generic.HashSet<int>();
        foreach (Plane q in p.Planes.Items) before.Add(q.Id);
        if (!w.Execute<BuyUsedPlaneCommand>(new BuyUsedPlaneCommand(p.Index, slot)).Ok) return false;
        Plane bought = null;
        foreach (Plane q in p.Planes.Items)
            if (!before.Contains(q.Id)) bought = q;
        if (bought == null) return true;
        // Attendant ceiling: the fleet's average ratio times current attendants, but at most
        // double.
        bought.MaxAttendants = System.Math.Min(bought.Attendants * 2,
            (int)(bought.Attendants * PlaneMarket.AverageAttendantRatio(w, p)));
        // Every type but 1 gets target 1. Slot 0 then raises types 0, 2 and 3 to 2, and slot 1
        // raises types 4–7.
        for (int i = 0; i < 8; i++) bought.EquipmentTarget[i] = 1;
        bought.EquipmentTarget[1] = 0;
        if (c.Slot == 0)
        {
            bought.EquipmentTarget[0] =
            bought.EquipmentTarget[2] = bought.EquipmentTarget[3] = 2;
        }
        if (c.Slot == 1)
        {
            bought.EquipmentTarget[4] = bought.EquipmentTarget[5] =
            bought.EquipmentTarget[6] = bought.EquipmentTarget[7] = 2;
        }
        c.Log($"bought used plane {bought.Name} for {bought.MarketValue}");
        return true;
    }

    static void Board(Ctx c)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S;
        AuctionBoard b = w.Auctions;

        // Bids for a gate only when OutOfGates exceeds the plane count.
        if (p.OutOfGates > p.Planes.Count)
        {
            int best = -1; long price = long.MaxValue;
            for (int g = 0; g < 7; g++)
            {
                AuctionSlip s = b.Gates[g];
                // The cheapest foreign gate wins, but a slip held by the disliked rival, or any
                // slip for slot 0, replaces the pick regardless of price.
                if (s.ObjectId >= 0 && s.Player != p.Index && (s.Price < price || s.Player == c.Dislike || c.Slot == 0))
                { price = s.Price; best = g; }
            }
            if (best >= 0) w.Execute<BidCommand>(new BidCommand(p.Index, AuctionKind.Gate, best, null));
        }
        // City bids are skipped while saving, except before day 5, on a 1-in-25 roll, or on a
        // 1-in-3 roll for slot 0.
        if ((!r.SavingForPlane && !r.SavingForRocket) || w.Clock.Date < 5 || c.Rnd.Rand(25) == 0 || (c.Slot == 0 && c.Rnd.Rand(3) == 0))
        {
            for (int i = 0; i < 7; i++)
            {
                AuctionSlip s = b.Cities[i]; AuctionSlip route = b.Routes[i];
                if (s.Player == p.Index || s.ObjectId < 0 || p.RentCities[s.ObjectId].Rank != 0) continue;
                // FixBranchBidTable takes the owner from the city slip; otherwise it comes from
                // the route slip at the same index.
                int owner = w.AI.Options.FixBranchBidTable ? s.Player : route.Player;
                bool crossBranchTrigger = s.Player != -1 ? p.Sympathy[s.Player] < 40 || c.Slot == 0 || c.Rnd.Rand(10) == 0
                    || (w.Clock.Date > 10 && c.Rnd.Rand(5) == 0) : c.Rnd.Rand(3) == 0;
                // Bids need yesterday's total above ten times the price, credit below 1.5 times
                // cash and positive cash. The owner must also be the disliked rival, or the robot
                // must be slot 0 or have Abroad.
                if (crossBranchTrigger
                    && ((p.Yesterday.Total > s.Price * 10 && p.Credit * 2 < p.Money * 3 && p.Money > 0)
                        && (owner == c.Dislike || c.Slot == 0 || c.Has(RobotFeature.Abroad))))
                    w.Execute<BidCommand>(new BidCommand(p.Index, AuctionKind.City, i, null));
            }
        }
        r.TimeBoard = w.Clock.Time; r.WorkCountdown = c.Work(RobotAction.Board);
    }

    /// <summary>
    /// Rents at most one route per visit when no licensed route has been low for more than one day,
    /// routes are wanted, and the fleet outgrows the licences.
    /// </summary>
    static void RouteBox(Ctx c)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S;
        System.Collections.Generic.List<Route> table = w.RouteTable;
        int licensed = 0; bool deficit = false;
        for (int i = 0; i < table.Count; i++)
        {
            if (!p.RentRoutes[i].Licensed) continue;
            licensed++;
            if (p.RentRoutes[i].DaysLow > 1) deficit = true;
        }
        // Integer arithmetic: 5 licences need more than 5 / 2 * 3 / 2 = 3 planes.
        if (!deficit && (r.RouteMode || r.WantsRoutes) && p.Planes.Count > licensed / 2 * 3 / 2 && licensed < table.Count)
        {
            // true in blocked marks a candidate: unlicensed routes touching the home city, and
            // unlicensed routes sharing a city with a route where the share is at least 20.
            bool[] blocked = new bool[table.Count];
            for (int i = table.Count - 1; i >= 0; i--)
                if (!p.RentRoutes[i].Licensed && table[i].Touches(w.HomeCity)) blocked[i] = true;
            for (int i = table.Count - 1; i >= 0; i--)
                if (p.RentRoutes[i].RouteShare >= 20)
                {
                    var r0 = table[i];
                    for (int j = table.Count - 1; j >= 0; j--)
                    {
                        Route r1 = table[j];
                        if (!p.RentRoutes[j].Licensed && (r0.From == r1.From || r0.From == r1.To || r0.To == r1.From || r0.To == r1.To))
                            blocked[j] = true;
                    }
                }
            // Unlicensed routes with DaysLow below 7 are then removed from the candidates.
            for (int i = table.Count - 1; i >= 0; i--)
                if (!p.RentRoutes[i].Licensed && p.RentRoutes[i].DaysLow < 7) blocked[i] = false;
            int idx = -1; long minRent = 0;
            IRouteDemandRule demand = w.Rules.Get<IRouteDemandRule>();
            for (int i = 0; i < table.Count; i++)
            {
                if (!blocked[i] || !new RentRouteCommand(p.Index, i).Validate(w).Ok) continue;
                // RouteMission looks for a candidate between home and a mission city and uses it
                // on a coin flip. idx keeps the last match even when every coin fails.
                if (c.Has(RobotFeature.RouteMission))
                {
                    bool use = false;
                    foreach (int city in w.MissionCityIds)
                        if (city != 0 && ((table[i].From == w.HomeCity && table[i].To == city) || (table[i].To == w.HomeCity && table[i].From == city)))
                        { idx = i; if (c.Rnd.Rand(2) == 0) { use = true; break; } }
                    if (!use) continue;
                    break;
                }
                // Otherwise the cheapest rent per unit of demand potential wins, with potential at
                // least 1. FixRouteBoxRentTable reads the rent from the route table instead of the
                // player's rent table.
                int pot = System.Math.Max(1, demand.Potential(w, table[i]));
                long rent = (w.AI.Options.FixRouteBoxRentTable ? table[i].Rent : p.RentRoutes[i].Rent) / pot;
                if (idx == -1 || rent < minRent) { minRent = rent; idx = i; }
            }
            if (idx >= 0 && w.Execute<RentRouteCommand>(new RentRouteCommand(p.Index, idx)).Ok)
                c.Log("rents route " + w.City(table[idx].From).Name + "-" + w.City(table[idx].To).Name);
        }
        r.WorkCountdown = c.Work(RobotAction.RouteBox);
    }

    // Campaign size by cash tiers or by image tiers.
    public static int CampaignSize(bool byCash, long money, int image, int planes, int date)
    {
        // Cash tiers give 0 every fourth day, otherwise 1–5: money 2,800,000 gives 3.
        if (byCash) return date % 4 == 0 ? 0 : money <= 1800000 ? 1 : money <= 2500000 ? 2
            : money <= 3000000 ? 3 : money <= 4000000 ? 4 : 5;
        // Image tiers give 0 every third day or at 1.8M cash or below. Otherwise lower image gives
        // a bigger campaign: image -50 gives 3.
        int size = money <= 1800000 || date % 3 == 0 ? 0 : image > -20 ? 1 : image > -40 ? 2
            : image > -60 ? 3 : 4;
        // More than five planes add one on spending days, capped at 4: image -50 with six planes
        // gives 4.
        return planes > 5 && date % 3 != 0 && money > 1800000 ? System.Math.Min(size + 1, 4) : size;
    }

    static void Advertising(Ctx c)
    {
        World w = c.W; Player p = c.P; RobotState r = c.S;
        if (!c.Has(RobotFeature.HoardMoney))
        {
            // Route-minded robots first advertise the first licensed route whose image is low. The
            // thresholds rise from 70 to 100 when not saving and with cash above 2M.
            bool routes = r.WantsRoutes || r.RouteMode;
            bool saving = r.SavingForPlane || r.SavingForRocket;
            if (routes && p.Money > 500000L)
                for (int i = 0; i < w.RouteTable.Count; i++)
                {
                    RentRoute rr = p.RentRoutes[i];
                    if (rr.Licensed && (rr.Image < 70 || (rr.Image < 80 && !saving) || (rr.Image < 100 && !saving && p.Money > 2000000L)))
                    { RobotShortcuts.RouteAd(c, i); break; }
                }
            // Compares against player (Slot + 1) % 3, so slot 2 looks at player 0.
            int best = w.Players[(c.Slot + 1) % 3].Image;
            if (((p.Image < 0 || (routes && p.Image < 300)) && p.Money > 1500000L && !saving)
                || (p.Money > 150000L && c.Has(RobotFeature.MuchAdvertising)
                    && (p.Image + 10 < best || (c.Dislike >= 0 && p.Image + 10 < w.Players[c.Dislike].Image)))
                || (p.Image < 1000 && p.Money - p.Credit > 4000000L && !saving))
            {
                // Route mode or HardAdvertising selects the cash tiers; otherwise the image tiers
                // apply.
                int size = CampaignSize(r.RouteMode || c.Has(RobotFeature.HardAdvertising), p.Money,
                    p.Image, p.Planes.Count, w.Clock.Date);
                if (w.Execute<AdCampaignCommand>(new AdCampaignCommand(p.Index, AdType.Company, size, 0)).Ok)
                    c.Log("airline campaign tier " + size);
            }
        }
        r.WorkCountdown = c.Work(RobotAction.Advertising);
    }

    readonly struct Limits
    {
        /// <summary>
        /// FreeHorizon is in hours from the start of today; the three distance bands are in km and
        /// are compared at 1000 distance units per km.
        /// </summary>
        public readonly int FreeHorizon, MaxKm, MidKm, NearKm;
        public Limits(int horizon, int max, int mid, int near) { FreeHorizon = horizon; MaxKm = max; MidKm = mid; NearKm = near; }
        public static Limits Of(OfferSource s) => s switch
        {
            OfferSource.TravelAgency => new Limits(71, 15000, 6000, 3000),   // reach cap is 71 h
            OfferSource.LastMinute => new Limits(47, 15000, 6000, 4000),
            _ => new Limits(47, 9000, 5000, 3000),
        };
    }

    /// <summary>
    /// Per-call context shared by all handlers: the world, the player, robot state, feature and
    /// rival-action rules, a random generator and the disliked rival.
    /// </summary>
    public sealed class Ctx
    {
        public readonly World W;
        public readonly Player P;
        public readonly RobotState S;
        public readonly IRobotFeatures F;
        public readonly IRivalActions R;
        public readonly TeakRand Rnd;
        /// <summary>
        /// -1 until PickDislikedRival finds a rival with negative sympathy.
        /// </summary>
        public int Dislike = -1;
        public Ctx(World w, Player p)
        {
            W = w; P = p; S = p.Robot; F = w.Rules.Get<IRobotFeatures>(); R = w.Rules.Get<IRivalActions>();
            // The seed combines the AI seed, date, time and player index, so the same inputs
            // always produce the same draws.
            Rnd = new TeakRand(w.AI.Seed * 31 + w.Clock.Date * 1440017 + w.Clock.Time + p.Index * 7919);
        }
        public bool Has(RobotFeature f) => F.Has(W, f);
        /// <summary>
        /// The slot is the player's index.
        /// </summary>
        public int Slot => P.Index;
        public int Work(RobotAction a) => W.AI.Tuning.Work(a);
        public void Log(string m) => W.AI.Log(W, P, m);
    }
}
