using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Fleet;

/// <summary>
/// Player extends a plane's plan: the plan is extended, contracts and freight
/// are updated and the plan is checked again.
/// </summary>
public sealed class ExtendPlanCommand : PlayerCommand
{
    public int PlaneId;
    public ExtendPlanCommand(int player, int planeId) : base(player) { PlaneId = planeId; }

    protected override CommandResult Check(World w, Player p) =>
        p.Planes.Find(PlaneId) != null ? CommandResult.Success : CommandResult.Fail("no-plane");

    protected override void Do(World w, Player p)
    {
        Plane plane = p.Planes.Find(PlaneId)!;
        FlightPlanner.Extend(w, p, plane);
        ContractUsage.UpdateContracts(w, p);
        ContractUsage.UpdateFreight(w, p);
        FlightPlanner.Check(w, p, plane, sort: false, planGates: true);
        plane.Plan.UpdatePointers(w.Clock.Date, w.Clock.Hour);
    }
}
