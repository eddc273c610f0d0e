using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Contracts;

namespace OpenAT.Sim.Fleet
{
    /// <summary>Deletes one upcoming flight of a plane. The slot is cleared
    /// and the plane's plan is re-checked.</summary>
    public sealed class RemoveFlightCommand : PlayerCommand
    {
        public int PlaneId;
        public int EntryIndex;

        public RemoveFlightCommand(int player, int planeId, int entryIndex) : base(player)
        { PlaneId = planeId; EntryIndex = entryIndex; }

        protected override CommandResult Check(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            if (pl == null) return CommandResult.Fail("no-plane");
            if (EntryIndex < 0 || EntryIndex >= FlightPlan.Size) return CommandResult.Fail("bad-entry");
            var e = pl.Plan.Entries[EntryIndex];
            // Empty and kind 3 slots cannot be removed; nor can flights already started.
            if (e.Kind == FlightKinds.Empty || e.Kind == FlightKinds.Transit) return CommandResult.Fail("bad-entry");
            if (!e.IsFuture(w.Clock.Date, w.Clock.Hour))
                return CommandResult.Fail("too-late");
            return CommandResult.Success;
        }

        protected override void Do(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            // Only the kind is reset, and AfterEdit then refreshes pointers and checks.
            pl.Plan.Entries[EntryIndex].Kind = FlightKinds.Empty;
            FlightPlanner.AfterEdit(w, p, pl, true);
        }
    }

    /// <summary>Removes every future flight of a plane, then refreshes the
    /// plan pointers, contract and freight accounting and the plan check.</summary>
    public sealed class ClearPlanCommand : PlayerCommand
    {
        public int PlaneId;
        public ClearPlanCommand(int player, int planeId) : base(player) => PlaneId = planeId;

        protected override CommandResult Check(World w, Player p)
            => p.Planes.Find(PlaneId) != null ? CommandResult.Success : CommandResult.Fail("no-plane");

        protected override void Do(World w, Player p)
        {
            var pl = p.Planes.Find(PlaneId);
            var entries = pl.Plan.Entries;
            // Only future flights are cleared, so flights already flown or under way stay in the
            // plan.
            for (int i = FlightPlan.Size - 1; i >= 0; i--)
            {
                ref var e = ref entries[i];
                if (e.Kind != FlightKinds.Empty && e.IsFuture(w.Clock.Date, w.Clock.Hour))
                    e.Kind = FlightKinds.Empty;
            }
            // Contract and freight usage is recounted, then the plan is checked, and the pointers
            // are updated last.
            ContractUsage.UpdateContracts(w, p);
            ContractUsage.UpdateFreight(w, p);
            FlightPlanner.Check(w, p, pl, false, true);
            pl.Plan.UpdatePointers(w.Clock.Date, w.Clock.Hour);
        }
    }
}
