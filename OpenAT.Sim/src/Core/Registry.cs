using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Core;

/// <summary>
/// Id-keyed content store. <see cref="Register"/> replaces an item with the same id in place
/// (same index, dictionary entry pointed at the new instance).
/// </summary>
public sealed class Registry<T> where T : class, IContent
{
    private readonly List<T> _items = new();
    /// <summary>
    /// Maps an id to its slot in _items; entries are never removed, so stored indices stay valid.
    /// </summary>
    private readonly Dictionary<int, int> _index = new();   // id → _items index

    public int Count => _items.Count;
    public IReadOnlyList<T> All => _items;

    /// <summary>Throwing accessor. Callers that need the null-as-miss behaviour of
    /// <see cref="Find"/> must not switch to this.</summary>
    public T this[int id]
    {
        get
        {
            if (!_index.TryGetValue(id, out var i))
                throw new KeyNotFoundException($"{typeof(T).Name} {id}");
            // The same lookup as TryGet, but it throws on a miss instead of returning false.
            return _items[i];
        }
    }

    public bool TryGet(int id, out T item)
    {
        if (_index.TryGetValue(id, out var i)) { item = _items[i]; return true; }
        item = default;
        return false;
    }

    /// <summary>Null on miss.</summary>
    public T Find(int id) => TryGet(id, out var item) ? item : null;

    /// <summary>True only when an entry with this id exists.</summary>
    public bool Contains(int id) => _index.ContainsKey(id);

    /// <summary>
    /// Replaces an item with the same id in place (the old instance is orphaned), otherwise
    /// appends it.
    /// </summary>
    public void Register(T item)
    {
        // Null is rejected before item.Id is read.
        if (item == null) throw new ArgumentNullException(nameof(item));
        // Replacing in place keeps the index, so iteration order and IndexOf stay stable across
        // re-registration.
        if (_index.TryGetValue(item.Id, out var i))
            _items[i] = item;                  // old instance orphaned, entry re-pointed
        else
        {
            // Record the index before Add, while Count still equals the new item's position.
            _index[item.Id] = _items.Count;
            _items.Add(item);
        }
    }

    /// <summary>Index of the id, or -1 — for parity tests / order-preserving serialization.</summary>
    public int IndexOf(int id) => _index.TryGetValue(id, out var i) ? i : -1;
}
