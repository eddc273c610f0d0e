/*
 * Rebuilds contract and freight flags from the blocks in all plans, and runs the daily expiry
 * sweep. UpdateContracts and UpdateFreight first reset each job (Okay to 1, InPlan to 0 unless it
 * is -1, freight TonsOpen back to TonsLeft). They then walk every plane's entries, so the flags
 * describe the whole fleet only once a call has finished. DailyUpdate bills jobs that ended
 * yesterday and deletes jobs two or more days past. Each deleted block is followed by
 * FlightPlanner.Check, UpdatePointers and the matching update call, the same order
 * CancelContractCommand uses.
 */
using System.Linq;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// The Okay-flag bookkeeping, run after every planner change. A contract or freight job is 1 while all of
/// its blocks are fine and 0 once a block lies outside its dates or, for passengers, sits on a plane too
/// small. Blocks get 0 when fine, 1 outside the dates and 3 on a plane too small. Freight blocks load a
/// tenth of the plane's seats in tons until the open tonnage is used up.
/// </summary>
public static class ContractUsage
{
    public static void UpdateContracts(World w, Player p)
    {
        int today = w.Clock.Date;
        int hour = w.Clock.Hour;
        var contracts = p.Contracts.ToList();
        // InPlan -1 is left as it is, here and in the daily sweep, where it also exempts the job
        // from billing.
        for (int c = contracts.Count - 1; c >= 0; c--)
        {
            contracts[c].Okay = 1; // fine until proven otherwise
            if (contracts[c].InPlan != -1)
                contracts[c].InPlan = 0;
        }

        foreach (var plane in p.Planes.Items)
        {
            var e = plane.Plan.Entries;
            // Because the scan runs from the last entry, the InPlan claim below goes to the
            // matching block with the highest index.
            for (int i = FlightPlan.Size - 1; i >= 0; i--)
            {
                ref var it = ref e[i];
                // A computer player's Order block fails this test and falls to the else below,
                // which sets its Okay to 0. Freight blocks are left to UpdateFreight.
                if (it.Kind == FlightKinds.Order && p.IsHuman)
                {
                    var c = p.Contracts.Find(it.ObjectId);
                    if (c == null) continue;
                    bool sizeFits = plane.Seats >= c.Persons;
                    // && binds tighter than ||, so this reads: a fitting plane on or before the
                    // last date, or any block still ahead of the clock. For example, a block
                    // tomorrow on a too-small plane passes here and is then marked 3 below.
                    if (sizeFits && it.StartDate <= c.LastDate
                        || it.StartDate > today || (it.StartDate == today && it.StartHour > hour))
                    {
                        if (c.InPlan == 0)
                        {
                            c.InPlan = 1;
                            it.Okay = 0;
                        }
                    }
                    if (!sizeFits)
                    {
                        c.Okay = 0;
                        it.Okay = 3; // plane too small
                    }
                    // This test runs after the size test, so a block that is both too small and
                    // outside the dates ends with 1. With dates 5..6, a block on day 7 gets 1.
                    if (it.StartDate < c.Date || it.StartDate > c.LastDate)
                    {
                        c.Okay = 0;
                        it.Okay = 1; // outside the contract dates
                    }
                }
                else if (it.Kind != FlightKinds.Freight)
                    it.Okay = 0;
            }
        }
    }

    public static void UpdateFreight(World w, Player p)
    {
        // Freight flags of computer players are never reset or recomputed.
        if (p.IsComputer) return;
        int today = w.Clock.Date;
        int hour = w.Clock.Hour;
        var cargo = p.Freights.ToList();
        for (int f = cargo.Count - 1; f >= 0; f--)
        {
            var c = cargo[f];
            c.Okay = 1;
            // A job with no tons left keeps its InPlan and TonsOpen.
            if (c.InPlan != -1 && c.TonsLeft > 0)
            {
                c.InPlan = 0;
                c.TonsOpen = c.TonsLeft;
            }
        }
        foreach (var plane in p.Planes.Items)
        {
            var e = plane.Plan.Entries;
            for (int i = 0; i < FlightPlan.Size; i++)
            {
                ref var it = ref e[i];
                if (it.Kind != FlightKinds.Freight) continue;
                var c = p.Freights.Find(it.ObjectId);
                if (c == null) continue;
                // An out-of-dates block still marks the job as planned (InPlan 1), but no tonnage
                // is taken from it.
                if (it.StartDate < c.Date || it.StartDate > c.LastDate)
                {
                    c.Okay = 0; c.InPlan = 1; it.Okay = 1;
                }
                else
                {
                    if (c.TonsLeft == 0)
                        continue;
                    // Capacity in tons is a tenth of the seats: 180 seats load 18 tons.
                    int onboard = plane.Seats / 10;
                    it.Passengers = onboard;
                    // With FixFreightTonnageCount a block in the current hour of today still counts as future.
                    bool futureSlot = w.Options.FixFreightTonnageCount
                        ? it.StartDate > today || it.StartDate == today && it.StartHour >= hour
                        : it.StartDate > today || it.StartHour >= hour;
                    // Only blocks counted as future use up open tonnage. Earlier blocks keep their
                    // load without lowering TonsOpen.
                    if (futureSlot) c.TonsOpen -= onboard;
                    if (c.TonsOpen <= 0)
                    {
                        // Minus binds tighter than &, so this is Passengers + TonsOpen, which
                        // equals the tons still open before this block. With 10 open and 18
                        // onboard, TonsOpen becomes -8 and the load 10. The mask keeps the low 16
                        // bits.
                        it.Passengers = it.Passengers - -c.TonsOpen & 0xFFFF; // put back some freight
                        c.TonsOpen = 0;
                        c.InPlan = 1;
                        it.Okay = 0;
                    }
                    // A future block met after the tonnage ran out loads 0 and gets the warning.
                    if (it.Passengers == 0) it.GateWarning = true;
                }
            }
        }
    }

    /// <summary>Daily sweep: a contract whose last day was yesterday is billed its penalty (with a letter to
    /// the first player) unless it was planned and fine; one two days past is deleted together with its
    /// remaining blocks, unless a block of it is still under way. Freight jobs follow the same rules.</summary>
    public static void DailyUpdate(World w, Player p)
    {
        int day = w.Clock.Date;
        // Iterates a copy, so Remove inside the loop does not change the collection being
        // enumerated.
        foreach (var c in p.Contracts.ToList())
        {
            if (c.LastDate == day - 1)
            {
                // InPlan -1 and computer players are never billed. A job is spared only when it is
                // planned (InPlan 1) and fine (Okay 1).
                if (c.InPlan != -1 && p.IsHuman && !(c.InPlan == 1 && c.Okay == 1))
                {
                    if (c.Penalty > 0)
                    {
                        p.Book(-c.Penalty, Accounting.ContractPenalty, CityPair(w, c.From, c.To));
                        p.Profit -= c.Penalty;
                        if (p.Owner == PlayerType.One && !p.IsOut)
                            w.Events.Publish(new LetterSent(p, "Lett", 1000, w.City(c.From).Name, w.City(c.To).Name, c.Penalty));
                    }
                    else if (p.Owner == PlayerType.One && !p.IsOut)
                        w.Events.Publish(new LetterSent(p, "Lett", 1010, w.City(c.From).Name, w.City(c.To).Name));
                    // Published whether or not a penalty was billed; a zero or negative penalty is
                    // reported as 0.
                    w.Events.Publish(new ContractExpired { Player = p, Contract = c, Penalty = c.Penalty > 0 ? c.Penalty : 0 });
                }
            }
            else if (c.LastDate <= day - 2)
            {
                // Any matching block left in place keeps the contract for a later sweep.
                bool blocked = false;
                foreach (var plane in p.Planes.ToList())
                {
                    var e = plane.Plan.Entries;
                    for (int i = FlightPlan.Size - 1; i >= 0; i--)
                    {
                        if (e[i].Kind != FlightKinds.Order || e[i].ObjectId != c.Id) continue;
                        // A block is dropped unless it starts at hour 0..2 on a day no later than
                        // today.
                        if (e[i].StartDate > day || e[i].StartHour > 2)
                        {
                            // When the first entry is dropped, the plan's start city becomes that
                            // block's destination.
                            if (i == 0) plane.Plan.StartCity = e[i].To;
                            e[i].Kind = FlightKinds.Empty;
                            FlightPlanner.Check(w, p, plane, sort: true, planGates: true);
                            plane.Plan.UpdatePointers(day, w.Clock.Hour);
                            // The flags are rebuilt after every single removal, not once per
                            // contract.
                            UpdateContracts(w, p);
                        }
                        else blocked = true; // flight in progress: settled tomorrow normally
                    }
                }
                if (!blocked) p.Contracts.Remove(c.Id);
            }
        }

        foreach (var c in p.Freights.ToList())
        {
            if (c.LastDate == day - 1)
            {
                if (c.InPlan != -1 && p.IsHuman && !(c.InPlan == 1 && c.Okay == 1))
                {
                    if (c.Penalty > 0)
                    {
                        p.Book(-c.Penalty, Accounting.FreightPenalty, CityPair(w, c.From, c.To));
                        p.Profit -= c.Penalty;
                        if (p.Owner == PlayerType.One && !p.IsOut)
                            w.Events.Publish(new LetterSent(p, "Lett", 1005, w.City(c.From).Name, w.City(c.To).Name, c.Penalty));
                    }
                    else if (p.Owner == PlayerType.One && !p.IsOut)
                        w.Events.Publish(new LetterSent(p, "Lett", 1015, w.City(c.From).Name, w.City(c.To).Name));
                    w.Events.Publish(new ContractExpired { Player = p, Freight = c, Penalty = c.Penalty > 0 ? c.Penalty : 0 });
                }
            }
            else if (c.LastDate <= day - 2)
            {
                bool blocked = false;
                foreach (var plane in p.Planes.ToList())
                {
                    var e = plane.Plan.Entries;
                    bool removed = true;
                    while (removed)
                    {
                        removed = false;
                        // Check sorts the plan, which can move entries, so after each removal the
                        // scan starts again from the end. The loop stops once a full pass removes
                        // nothing.
                        for (int i = FlightPlan.Size - 1; i >= 0; i--)
                        {
                            if (e[i].Kind != FlightKinds.Freight || e[i].ObjectId != c.Id) continue;
                            if (e[i].StartDate > day || e[i].StartHour > 2)
                            {
                                if (i == 0) plane.Plan.StartCity = e[i].To;
                                e[i].Kind = FlightKinds.Empty;
                                FlightPlanner.Check(w, p, plane, sort: true, planGates: true);
                                plane.Plan.UpdatePointers(day, w.Clock.Hour);
                                UpdateFreight(w, p);
                                removed = true;
                                break; // restart the scan
                            }
                            // Only a matching block that was kept reaches this line, because a
                            // removal breaks out before it.
                            blocked = true;
                        }
                    }
                }
                if (!blocked) p.Freights.Remove(c.Id);
            }
        }
    }

    public static string CityPair(World w, int from, int to)
    {
        // A city id that is not found gives "?", so a missing destination yields a pair such as
        // "ABC-?".
        string a = w.Data.Cities.Find(from)?.ShortCode ?? "?";
        string b = w.Data.Cities.Find(to)?.ShortCode ?? "?";
        return a + "-" + b;
    }
}
