using System.Collections.Generic;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim;

public sealed partial class Player
{
    // The number of planes the operations bridge reports for this player.
    private int BridgePlaneCount()
    {
        World w = World;
        if (w == null) return 0;
        return w.OperationsBridge.Planes(w, this).Count;
    }

    /// <summary>The daily cost of the booked security measures; flags in
    /// <see cref="SecurityPerPlaneMask"/> are charged per plane.</summary>
    public long SecurityCosts(int planes)
    {
        long total = 0, perPlane = 0;
        for (int i = 0; i < SecurityFee.Length; i++)
            if ((SecurityFlags & (1 << i)) != 0)
            {
                // SecurityPerPlaneMask marks the flag bits that are charged once per plane.
                if ((1 << i & SecurityPerPlaneMask) != 0) perPlane += SecurityFee[i];
                else total += SecurityFee[i];
            }
        // Flat fees plus per-plane fees times the plane count; with zero planes, only the flat
        // fees remain.
        return total + perPlane * planes;
    }

    /// <summary>Books the day's security costs.</summary>
    public void BookSecurityCosts()
    {
        // Nothing is booked when no measures are active, so a zero cost leaves no statement line.
        long value = SecurityCosts(BridgePlaneCount());
        if (value <= 0) return;
        Book(-value, 3503);
        Statistics.Add(StatId.ExpenseOther, -value);
    }

    /// <summary>Books the day's rents (a 30th of each monthly rent) under reasons
    /// 2050, 2051 and 2052; only the first is booked when it is zero.</summary>
    public void BookRents()
    {
        IReadOnlyList<RentItem> items = World?.OperationsBridge.Rents(World, this);
        foreach (int reason in new[]
        {
            2050, 2051, 2052,
        })
        {
            long value = 0;
            if (items != null)
                foreach (RentItem item in items)
                    if (item.Reason == reason) value -= item.MonthlyRent / 30;
            // Reason 2050 is always booked, even at zero, so the statement gets a rent line every
            // day.
            if (value != 0 || reason == 2050) Book(value, reason);
            // The statistics entry is added for every reason, including zeros.
            Statistics.Add(StatId.ExpenseRents, value);
        }
    }

    /// <summary>The daily mechanic cost of one plane (monthly fee ÷ 30).</summary>
    public long MechanicCostPerPlanePerDay() => MechanicMonthlyFee[MechMode] / 30;

    /// <summary>The daily mechanic fee for all planes.</summary>
    public long MechanicFeesPerDay(int planes) => MechanicMonthlyFee[MechMode] * planes / 30;

    /// <summary>
    /// Books repairs plus mechanic fees as one amount and marks the day's maintenance as done.
    /// </summary>
    public void BookMaintenance(long extraRepairCost, int planes)
    {
        long value = extraRepairCost + MechanicFeesPerDay(planes);
        Book(-value, 3110);
        Statistics.Add(StatId.Maintenance, -value);
        MaintenanceBookedToday = true;
    }
}
