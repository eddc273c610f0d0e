using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Core;

/// <summary>
/// Ordered list of simulation systems: run order is ascending <see cref="ISimSystem.Order"/>,
/// insertion index is the tiebreak for equal orders. Systems can be attached, replaced or
/// removed at will.
/// </summary>
public sealed class SimPipeline
{
    private readonly List<ISimSystem> _systems = new();
    /// <summary>The registered systems in run order (stable ascending by <see cref="ISimSystem.Order"/>).</summary>
    public IReadOnlyList<ISimSystem> Systems => Sorted();

    public void Add(ISimSystem system)
    {
        // Duplicate names are rejected because Replace and Remove act on the first match by name.
        if (Find(system.Name) != null)
            throw new InvalidOperationException("System already registered: " + system.Name);

        _systems.Add(system);
        // Clearing the cache forces a re-sort on the next run; every roster change must do this.
        _sorted = null;
    }

    /// <summary>Replace the named system in place.</summary>
    public void Replace(ISimSystem system)
    {
        // The new system takes the old insertion index, so it keeps the old one's tiebreak among
        // equal Orders.
        var i = _systems.FindIndex(s => s.Name == system.Name);
        if (i < 0) throw new InvalidOperationException("No system named " + system.Name);
        _systems[i] = system;
        _sorted = null;
    }

    public bool Remove(string name)
    {
        var i = _systems.FindIndex(s => s.Name == name);
        if (i < 0) return false;
        _systems.RemoveAt(i);
        _sorted = null;
        return true;
    }

    public ISimSystem Find(string name) => _systems.Find(s => s.Name == name);

    /// <summary>
    /// Returns the first system in insertion order, not run order, that is assignable to T.
    /// </summary>
    public T Get<T>() where T : class, ISimSystem
    {
        foreach (var s in _systems)
            if (s is T t) return t;
        return null;
    }

    // ---- hooks (called by the host loop in catch-up order) ----

    // Stable sort by Order; equal Orders keep ascending insertion index, so the
    // registration order is the tiebreak. Re-ordered only when the roster changes.
    private ISimSystem[] _sorted;

    private ISimSystem[] Sorted()
    {
        // Cached between roster changes, so an Order value that changes later is not re-sorted
        // until then.
        if (_sorted != null) return _sorted;
        var indexed = new List<(ISimSystem sys, int idx)>();
        for (var i = 0; i < _systems.Count; i++) indexed.Add((_systems[i], i));
        // List.Sort is unstable, so the insertion index makes the order deterministic for equal
        // Orders.
        indexed.Sort((a, b) => a.sys.Order != b.sys.Order ? a.sys.Order.CompareTo(b.sys.Order) : a.idx.CompareTo(b.idx));
        _sorted = indexed.ConvertAll(x => x.sys).ToArray();
        return _sorted;
    }

    /// <summary>
    /// All hooks iterate the cached array; a roster change made inside a hook takes effect from the
    /// next run.
    /// </summary>
    public void RunTick(World w)           { foreach (var s in Sorted()) s.OnTick(w); }
    public void RunMinute(World w)         { foreach (var s in Sorted()) s.OnMinute(w); }
    public void RunHour(World w)           { foreach (var s in Sorted()) s.OnHour(w); }
    public void RunNewDay(World w)         { foreach (var s in Sorted()) s.OnNewDay(w); }
    public void RunPlayerNewDay(World w, Player p) { foreach (var s in Sorted()) s.OnPlayerNewDay(w, p); }
    public void RunMorning(World w)        { foreach (var s in Sorted()) s.OnMorning(w); }
    public void RunEvening(World w)        { foreach (var s in Sorted()) s.OnEvening(w); }
}
