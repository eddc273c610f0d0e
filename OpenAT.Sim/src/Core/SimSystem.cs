/*
 * Supplies do-nothing defaults for every pipeline hook, so a subclass overrides only what it
 * needs. Name must be unique, since SimPipeline.Add throws on a duplicate, and Order sets the run
 * position.
 */
namespace OpenAT.Sim.Core;

/// <summary>Base for pipeline systems; every hook does nothing unless overridden.</summary>
public abstract class SimSystem : ISimSystem
{
    public abstract string Name { get; }
    public abstract int Order { get; }

    public virtual void OnTick(World w) { }
    public virtual void OnMinute(World w) { }
    public virtual void OnHour(World w) { }
    public virtual void OnNewDay(World w) { }
    public virtual void OnPlayerNewDay(World w, Player p) { }
    public virtual void OnMorning(World w) { }
    public virtual void OnEvening(World w) { }
}
