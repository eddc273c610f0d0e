using System;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// Rates a board offer against the player's own fleet. Passenger codes: 7010 no plane reaches the route
/// within a day, 7011 no plane has the seats, 7012 no single plane does both, 7013 a plane already has a
/// ferry over the route inside the offered dates; otherwise 7000..7004 by pay. Freight codes likewise
/// start at 7100 (7105 unpaid, 7110 unreachable, 7113 ferry in the dates).
/// </summary>
public static class ContractAdvisor
{
    public static int Rate(World w, Player p, Contract c)
    {
        return Rate(w, p, c, out _);
    }

    public static int Rate(World w, Player p, Contract c, out Plane? plane)
    {
        plane = null;
        // The passenger base price is taken at 100%, without any size factor.
        int bc = w.ContractBasePrice(c.From, c.To, 100);
        long dist = w.Distance(c.From, c.To);
        bool canReach = false, canCarry = false, suits = false;
        foreach (var pl in p.Planes.Items)
        {
            // Range is scaled by 1000 to compare it with the distance; a plane also has to make
            // the route in under 24 flight hours.
            bool inRange = dist <= pl.Range * 1000 && w.FlightHours(c.From, c.To, pl.Speed) < 24;
            bool fits = pl.MaxPassengers + pl.MaxPassengersFC >= c.Persons;
            canReach |= inRange;
            canCarry |= fits;
            suits |= inRange && fits;
            // A ferry over the route wins over every other code and returns the first plane that
            // seats the persons.
            if (fits && FerryInWindow(w, pl, c.From, c.To, c.Date, c.LastDate)) { plane = pl; return 7013; }
        }
        // Reach is tested before seats, and both before the pairing, so only the first failure is
        // reported.
        if (!canReach) return 7010;
        if (!canCarry) return 7011;
        if (!suits) return 7012;

        return Rating(bc, c.Premium, c.Penalty, 7000);
    }

    public static int RateFreight(World w, Player p, FreightContract f)
    {
        return RateFreight(w, p, f, out _);
    }

    public static int RateFreight(World w, Player p, FreightContract f, out Plane? plane)
    {
        plane = null;
        long dist = w.Distance(f.From, f.To);
        bool canReach = false;
        foreach (var pl in p.Planes.Items)
            canReach |= dist <= pl.Range * 1000 && w.FlightHours(f.From, f.To, pl.Speed) < 24;

        // For freight the ferry check needs no seat test and runs before the reach test.
        foreach (var pl in p.Planes.Items)
            if (FerryInWindow(w, pl, f.From, f.To, f.Date, f.LastDate)) { plane = pl; return 7113; }

        if (!canReach)
            return 7110;

        if (f.Premium == 0)
            return 7105;

        // The base price is multiplied per 22 tons, and never by less than one. For example, 100
        // tons gives a factor of 4 and 15 tons gives a factor of 1.
        long bc = (long)w.ContractBasePrice(f.From, f.To, 100) * Math.Max(1, f.Tons / 22);
        return Rating(bc, f.Premium, f.Penalty, 7100);
    }

    /// <summary>A future ferry block of this plane over the route, starting inside the offered dates.</summary>
    private static bool FerryInWindow(World w, Plane pl, int from, int to, int first, int last)
    {
        var e = pl.Plan.Entries;
        for (int i = 0; i < FlightPlan.Size; i++)
            if (e[i].Kind == FlightKinds.Transit && e[i].IsFuture(w.Clock.Date, w.Clock.Hour)
                && e[i].From == from && e[i].To == to && e[i].StartDate >= first && e[i].StartDate <= last)
                return true;
        return false;
    }

    /// <summary>
    /// The ratio of cost to premium sets the grade: cost at most half of the premium is +1, at most
    /// 0.9 is +2, at most 1.4 is +3, and anything above is +4. For example, a cost of 700 against a
    /// premium of 1000 gives +2. An offer with no penalty always gets the base code.
    /// </summary>
    private static int Rating(long cost, long premium, int penalty, int base0)
    {
        if (penalty == 0) return base0;
        if (cost * 10 <= premium * 5) return base0 + 1;
        if (cost * 10 <= premium * 9) return base0 + 2;
        if (cost * 10 <= premium * 14) return base0 + 3;
        return base0 + 4;
    }
}
