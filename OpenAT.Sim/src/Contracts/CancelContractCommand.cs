using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// The player resigns a contract: the penalty is billed, the matching future plan blocks are dropped,
/// the touched plans re-checked, and nothing credits compensation.
/// </summary>
public sealed class CancelContractCommand : PlayerCommand
{
    public int ContractId;
    public bool Freight;

    public CancelContractCommand(int player, int contractId, bool freight = false)
        : base(player)
    {
        ContractId = contractId;
        Freight = freight;
    }

    protected override CommandResult Check(World w, Player p)
    {
        // Check only looks the id up in the list that the Freight flag selects, so a freight id
        // sent without the flag fails as no-contract.
        bool has = Freight ? p.Freights.Find(ContractId) != null : p.Contracts.Find(ContractId) != null;
        return has ? CommandResult.Success : CommandResult.Fail("no-contract");
    }

    protected override void Do(World w, Player p)
    {
        int penalty, from, to;
        int kind = Freight ? FlightKinds.Freight : FlightKinds.Order;
        // The terms are read before the job is removed further down, because the penalty and the
        // city pair come from it.
        if (Freight) { var f = p.Freights.Find(ContractId)!; penalty = f.Penalty; from = f.From; to = f.To; }
        else { var c = p.Contracts.Find(ContractId)!; penalty = c.Penalty; from = c.From; to = c.To; }

        // A penalty of zero or less books nothing and leaves the statistics and profit as they
        // are.
        if (penalty > 0)
        {
            p.Book(-penalty, Freight ? Accounting.FreightPenalty : Accounting.ContractPenalty,
                ContractUsage.CityPair(w, from, to));
            p.Statistics.Add(Stats.StatId.Penalties, -penalty);
            p.Profit -= penalty;
        }

        // Drop every matching future block from every plan, then re-check each touched plan.
        foreach (var plane in p.Planes.Items)
        {
            // Blocks that have already flown stay in the plan, so a flight that is under way keeps
            // its entry.
            var e = plane.Plan.Entries;
            bool touched = false;
            for (int i = 0; i < FlightPlan.Size; i++)
                if (e[i].Kind == kind && e[i].ObjectId == ContractId && e[i].IsFuture(w.Clock.Date, w.Clock.Hour))
                {
                    e[i].Kind = FlightKinds.Empty;
                    touched = true;
                }
            if (touched)
            {
                // The pointers are moved after Check runs, so they point into the plan as checked.
                FlightPlanner.Check(w, p, plane, sort: true, planGates: true);
                plane.Plan.UpdatePointers(w.Clock.Date, w.Clock.Hour);
            }
        }

        // The job is removed only after the plans are cleaned, and then both flag passes run again
        // over what is left.
        if (Freight) p.Freights.Remove(ContractId);
        else p.Contracts.Remove(ContractId);

        ContractUsage.UpdateContracts(w, p);
        ContractUsage.UpdateFreight(w, p);
    }
}
