using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.AI;

/// <summary>
/// The computer players' direct economic actions, taken without a room's menus: credit,
/// shares, foreign orders, flight plan rows and route ads.
/// </summary>
public static class RobotShortcuts
{
    public static void Borrow(Player p, long amount) => p.TakeLoan(amount);

    public static void RepayCredit(Player p, long amount) => p.RepayLoan(amount);

    /// <summary>Sells shares of the own airline held by the airline itself.</summary>
    public static void SellOwnStake(Player p, long shares, long askedPrice)
    {
    }

    /// <summary>Sells what can be sold when the debt grows too large.</summary>
    public static void FireSale(World w, Player p)
    {
    }

    /// <summary>Buys free-floating shares of <paramref name="target"/>; returns the shares bought.</summary>
    public static long BuyFreeFloat(World w, Player buyer, Player target, bool priceLow) => 0;

    public static void EmitShares(RobotExecutor.Ctx c)
    {
    }

    /// <summary>Takes an order from a foreign branch's board; returns the new contract's id, 0 for none.</summary>
    public static int AcceptForeignContract(World w, Player p, int cityIndex, int slot) => 0;

    /// <summary>Takes freight from a foreign branch's board; returns the new freight id, 0 for none.</summary>
    public static int AcceptForeignFreight(World w, Player p, int cityIndex, int slot) => 0;

    /// <summary>Appends a flight of the given kind to the plane's plan; false when it isn't placed.</summary>
    public static bool AppendFlight(World w, Player p, Plane plane, int kind, int objectId, int date, int hour,
        int hoursBefore, bool robot) => false;

    /// <summary>Pushes back flights that no longer fit after an insertion.</summary>
    public static void DelayFlightsIfNecessary(World w, Player p)
    {
    }

    /// <summary>Whether the plane's plan has at least <paramref name="n"/> empty rows.</summary>
    public static bool HasFreeEntries(Plane plane, int n)
    {
        int free = 0;
        foreach (FlightEntry e in plane.Plan.Entries)
            if (e.IsEmpty) free++;
        return free >= n;
    }

    /// <summary>Books an ad campaign for the route at <paramref name="routeIndex"/>.</summary>
    public static void RouteAd(RobotExecutor.Ctx c, int routeIndex)
    {
    }
}
