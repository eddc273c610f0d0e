using OpenAT.Sim.Contracts;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.AI;

/// <summary>
/// The computer players' direct economic actions, taken without a room's menus: credit,
/// shares, foreign orders, flight plan rows and route ads. Each one goes through the
/// commands and rules the rooms use.
/// </summary>
public static class RobotShortcuts
{
    /// <summary>Takes a loan, at most up to the bank's credit limit.</summary>
    public static void Borrow(Player p, long amount) => p.TakeLoan(Math.Min(amount, p.CreditLimit()));

    /// <summary>Pays back credit, at most what the bank takes back.</summary>
    public static void RepayCredit(Player p, long amount) => p.RepayLoan(Math.Min(amount, p.MaxRepayment()));

    /// <summary>
    /// Sells shares of the own airline held by the airline itself, in the bank's blocks of 1000,
    /// while the price of a hundred shares still reaches <paramref name="askedPrice"/>.
    /// </summary>
    public static void SellOwnStake(Player p, long shares, long askedPrice)
    {
        while (shares > 0 && p.SharesOwned[p.Index] > 0 && p.SharePrice * 100 >= askedPrice)
        {
            long block = Math.Min(Math.Min(1000L, shares), p.SharesOwned[p.Index]);
            p.SellShares(p, block);
            shares -= block;
        }
    }

    /// <summary>Sells what can be sold when the debt grows too large: every share held in the other airlines.</summary>
    public static void FireSale(World w, Player p)
    {
        foreach (Player o in w.Players)
            if (o != p && p.SharesOwned[o.Index] > 0 && w.Execute(new SellSharesCommand(p.Index, o.Index, p.SharesOwned[o.Index])).Ok)
                w.AI.Log(w, p, $"sells its shares of P{o.Index}");
    }

    /// <summary>
    /// Buys free-floating shares of <paramref name="target"/> with the cash above the reserve the
    /// bank visit asks for (2,000,000 when the price is low, else 3,000,000), the fee counted in;
    /// returns the shares bought.
    /// </summary>
    public static long BuyFreeFloat(World w, Player buyer, Player target, bool priceLow)
    {
        double perShare = target.SharePrice * 1.1;
        if (perShare <= 0) return 0;
        long budget = buyer.Money - (priceLow ? 2000000L : 3000000L);
        long n = Math.Min(w.FreeFloat(target), (long)(budget / perShare));
        if (n <= 0 || !w.Execute(new BuySharesCommand(buyer.Index, target.Index, n)).Ok) return 0;
        return n;
    }

    /// <summary>Issues new shares at the largest discount, so the market takes them all: all that may be issued with EmitMuchShares, else a quarter.</summary>
    public static void EmitShares(RobotExecutor.Ctx c)
    {
        int percent = c.Has(RobotFeature.EmitMuchShares) ? 100 : 25;
        if (c.W.Execute(new IssueSharesCommand(c.P.Index, percent, 5)).Ok)
            c.Log($"issues {percent}% of its free shares");
    }

    /// <summary>
    /// Takes an order from a foreign branch's board with the board's own accept, without the
    /// branch test; returns the new contract's id, 0 for none.
    /// </summary>
    public static int AcceptForeignContract(World w, Player p, int cityIndex, int slot)
    {
        if (cityIndex < 0 || cityIndex >= w.ForeignContracts.Length || slot < 0 || slot >= ContractBoard.Slots
            || w.ForeignContracts[cityIndex].IsEmpty(slot)) return 0;
        var ac = new AcceptContractCommand(p.Index, OfferBoard.Branch, slot, cityIndex);
        ac.Apply(w);
        return ac.ContractId;
    }

    /// <summary>Takes freight from a foreign branch's board the same way; returns the new freight id, 0 for none.</summary>
    public static int AcceptForeignFreight(World w, Player p, int cityIndex, int slot)
    {
        if (cityIndex < 0 || cityIndex >= w.ForeignFreight.Length || slot < 0 || slot >= FreightBoard.Slots
            || w.ForeignFreight[cityIndex].Offers[slot].Premium <= 0) return 0;
        var ac = new AcceptFreightCommand(p.Index, OfferBoard.BranchFreight, slot, cityIndex);
        ac.Apply(w);
        return ac.FreightId;
    }

    /// <summary>
    /// Appends a flight of the given kind (1 route, 2 order, 4 freight) to the plane's plan with
    /// the planner's place-flight command; false when the plan has no free row or the command
    /// refuses the flight. A robot's order or freight (<paramref name="robot"/>) starts at the free
    /// point the caller worked out; a route leg starts no earlier than behind the plane's last
    /// planned flight, so the legs of one planning pass follow each other. A
    /// <paramref name="hoursBefore"/> of 0 or more is the notice the flight is booked with.
    /// </summary>
    public static bool AppendFlight(World w, Player p, Plane plane, int kind, int objectId, int date, int hour,
        int hoursBefore, bool robot)
    {
        if (!HasFreeEntries(plane, 1)) return false;
        // The free rows go behind the flights, so the command's last row is a free one.
        FlightPlanner.Sort(plane.Plan.Entries, false);
        if (!robot)
        {
            RobotExecutor.FreePoint(w, p, plane, out _, out int free);
            int freeAbs = w.Clock.Date * 24 + free;
            if (date * 24 + hour < freeAbs) { date = freeAbs / 24; hour = freeAbs % 24; }
        }
        // A click on a past hour picks up no planned flight: the new one goes into the last row.
        var place = new PlaceFlightCommand(p.Index, plane.Id, kind, objectId, date, hour)
            { ClickDate = w.Clock.Date - 1, ClickHour = 0 };
        if (!w.Execute(place).Ok) return false;
        if (hoursBefore >= 0)
        {
            var rule = w.Rules.Get<IRoutePassengerRule>();
            FlightEntry[] rows = plane.Plan.Entries;
            for (int i = 0; i < FlightPlan.Size; i++)
                if (rows[i].Kind == kind && rows[i].ObjectId == objectId && rows[i].HoursBefore < hoursBefore
                    && rows[i].IsFuture(w.Clock.Date, w.Clock.Hour))
                {
                    rows[i].HoursBefore = hoursBefore;
                    rule.Calculate(w, p, plane, ref rows[i]);
                }
        }
        return true;
    }

    /// <summary>
    /// Order and freight flights planned before the first day of their job are moved to that day
    /// with the flights behind them (the planner's chained move).
    /// </summary>
    public static void DelayFlightsIfNecessary(World w, Player p)
    {
        foreach (Plane plane in p.Planes.ToList())
            for (int i = 0; i < FlightPlan.Size; i++)
            {
                FlightEntry e = plane.Plan.Entries[i];
                int first = e.Kind == FlightKinds.Order ? p.Contracts.Find(e.ObjectId)?.Date ?? -1
                    : e.Kind == FlightKinds.Freight ? p.Freights.Find(e.ObjectId)?.Date ?? -1 : -1;
                if (e.StartDate < first && e.IsFuture(w.Clock.Date, w.Clock.Hour))
                    w.Execute(new MoveFlightCommand(p.Index, plane.Id, i, first, 0, chain: true));
            }
    }

    /// <summary>Whether the plane's plan has at least <paramref name="n"/> empty rows.</summary>
    public static bool HasFreeEntries(Plane plane, int n)
    {
        int free = 0;
        foreach (FlightEntry e in plane.Plan.Entries)
            if (e.IsEmpty) free++;
        return free >= n;
    }

    /// <summary>Books an ad campaign for the route at <paramref name="routeIndex"/>, sized by cash as the route-mode campaigns are.</summary>
    public static void RouteAd(RobotExecutor.Ctx c, int routeIndex)
    {
        World w = c.W; Player p = c.P;
        int size = RobotExecutor.CampaignSize(true, p.Money, p.Image, p.Planes.Count, w.Clock.Date);
        if (w.Execute(new AdCampaignCommand(p.Index, AdType.Route, size, w.RouteTable[routeIndex].Id)).Ok)
            c.Log($"route campaign tier {size}");
    }
}
