/*
 * Wires the item module into a world: it loads catalogue prices from the standard text, installs
 * the sympathy, flight-sabotage and rival-action rules, adds the item systems, and subscribes
 * handlers that fire morning pranks and drop pending pranks of players who leave.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Missions;

namespace OpenAT.Sim.Items
{
    // ══════════════════════════════════════════════════════════════════════
    // ItemsModule.cs — wiring.
    // ══════════════════════════════════════════════════════════════════════
    public static class ItemsModule
    {
        public static void Register(World w)
        {
            w.Items.Catalog.Load(w.Data?.StdText);
            // A sympathy rule already set keeps precedence; the ledger one is only a default.
            if (!w.Rules.Has<IRivalSympathy>()) w.Rules.Set<IRivalSympathy>(new LedgerSympathy());
            w.Rules.Set<OpenAT.Sim.Fleet.IFlightSabotageState>(new ItemsFlightSabotageState());
            w.Rules.Set<OpenAT.Sim.AI.IRivalActions>(new ItemsRivalActions());
            foreach (var s in ItemSystems.Create()) w.Systems.Add(s);
            // Morning pranks fire when the working day starts.
            w.Events.Subscribe<CommandExecuted>(e =>
            {
                if (e.Command is StartWorkingDayCommand) SabotageEngine.ExecuteMorningPranks(w);
            });
            // Players who are out leave the plan.
            w.Events.Subscribe<PlayerOut>(e => e.Player.Sabotage.ClearPending());
            // A taken-over player's pending pranks are dropped as well.
            w.Events.Subscribe<TakeoverExecuted>(e => e.Target.Sabotage.ClearPending());
        }
    }

    /// <summary>
    /// Answers the fleet's sabotage questions straight from the player's press statement, brochure
    /// source and security flags.
    /// </summary>
    public sealed class ItemsFlightSabotageState : OpenAT.Sim.Fleet.IFlightSabotageState, IRule
    {
        public bool PressStatement(World w, Player p) => p.PressStatement;
        public int BrochureTarget(World w, Player p) => p.BrochureFrom;
        public int SecurityFlags(World w, Player p) => p.SecurityFlags;
    }
}
