/*
 * Holds a player's six item slots in one array and keeps it sorted ascending: each single-item
 * change (Add, Remove, RemoveAt, Replace) writes one slot and then calls Pack, so the slot index
 * of an item can change after any change. The list interfaces only read; their mutating members
 * throw, and changes go through the public methods.
 */
namespace OpenAT.Sim.Items;

using System.Collections;

/// <summary>
/// A player's six item slots. Empty slots hold 255 and sort to the
/// end; the list interfaces are read-only because changes go through
/// the item commands.
/// </summary>
public sealed class Inventory : IList<int>, IReadOnlyList<int>
{
    public const int Slots = 6;

    /// <summary>
    /// Marker for a free slot; after Pack's ascending sort it comes after any smaller item id.
    /// </summary>
    private const int Empty = 255;

    /// <summary>
    /// All six slots start empty, which is already sorted order.
    /// </summary>
    private readonly int[] _slots = [Empty, Empty, Empty, Empty, Empty, Empty];

    public int this[int index]
    {
        get => _slots[index];
        set => throw new NotSupportedException("Inventory is changed through item commands.");
    }

    /// <summary>
    /// Always 6, however many slots are filled; Used gives the filled count.
    /// </summary>
    public int Count => Slots;

    public bool IsReadOnly => true;

    /// <summary>
    /// Counts slots not holding 255, e.g. [4,9,255,255,255,255] gives 2.
    /// </summary>
    public int Used
    {
        get
        {
            int used = 0;
            foreach (int item in _slots)
            {
                if (item != Empty)
                {
                    used++;
                }
            }
            return used;
        }
    }

    public bool HasSpace => Used < Slots;

    public bool IsEmpty => Used == 0;

    /// <summary>
    /// Linear scan; an argument of 255 matches any empty slot.
    /// </summary>
    public bool Has(int item)
    {
        foreach (int slot in _slots)
        {
            if (slot == item)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Puts the item into the first free slot.</summary>
    public bool Add(int item)
    {
        // Ids failing ItemId.IsValid are refused before any slot is touched.
        if (!ItemId.IsValid(item))
        {
            return false;
        }

        for (int i = 0; i < Slots; i++)
        {
            if (_slots[i] == Empty)
            {
                _slots[i] = item;
                // The item is first written into the lowest free slot and then sorted into place,
                // e.g. [3,9,255,…] plus 5 becomes [3,5,9,255,255,255].
                Pack();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears only the first matching slot, so duplicate ids are removed one per call.
    /// </summary>
    public bool Remove(int item)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (_slots[i] == item)
            {
                _slots[i] = Empty;
                Pack();
                return true;
            }
        }
        return false;
    }

    /// <summary>Empties the slot and returns what it held (255 if none).</summary>
    public int RemoveAt(int slot)
    {
        // An out-of-range slot changes nothing and returns 255, the same as emptying an empty
        // slot.
        if (slot < 0 || slot >= Slots)
        {
            return Empty;
        }

        int item = _slots[slot];
        _slots[slot] = Empty;
        Pack();
        return item;
    }

    public bool Replace(int from, int to)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (_slots[i] == from)
            {
                _slots[i] = to;
                Pack();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// No Pack is needed here because every slot ends up equal.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < Slots; i++)
        {
            _slots[i] = Empty;
        }
    }

    private void Pack() => Array.Sort(_slots);

    /// <summary>
    /// Returns a copy, so callers cannot change the slots through it.
    /// </summary>
    public int[] ToArray() => (int[])_slots.Clone();

    public int IndexOf(int item) => Array.IndexOf(_slots, item);

    public bool Contains(int item) => Has(item);

    public void CopyTo(int[] array, int arrayIndex) => _slots.CopyTo(array, arrayIndex);

    public IEnumerator<int> GetEnumerator() => ((IEnumerable<int>)_slots).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// These explicit members throw, so mutation works only through a variable typed Inventory,
    /// which binds to the public methods above.
    /// </summary>
    void ICollection<int>.Add(int item) => throw new NotSupportedException();

    bool ICollection<int>.Remove(int item) => throw new NotSupportedException();

    void ICollection<int>.Clear() => throw new NotSupportedException();

    void IList<int>.Insert(int index, int item) => throw new NotSupportedException();

    void IList<int>.RemoveAt(int index) => throw new NotSupportedException();

    public override string ToString() => string.Join(",", _slots);
}
