/*
 * Keeps items in a list of slots where an empty slot holds null, so positions stay put when items
 * are removed and later adds refill the freed slots. Add hands out rising Ids from LastId and
 * grows the list by the grow size when free slots run short. AddWithId keeps a preset Id and only
 * lifts LastId. Lookups by Id scan every slot, and Sort packs the items to the front.
 */
using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Fleet
{
    public sealed class Album<T> where T : class, IAlbumItem
    {
        private readonly int _grow;
        private readonly int _minFree;
        private readonly List<T> _slots = new List<T>();
        /// <summary>
        /// Add pre-increments this, so the first Id it assigns is 0xffffff + 1 = 16777216.
        /// </summary>
        private int _lastId = 0xffffff;

        public Album(int capacity = 0, int grow = 10, int minFree = 1)
        {
            for (int i = 0; i < capacity; i++) _slots.Add(null);
            _grow = Math.Max(1, grow);
            _minFree = Math.Max(1, minFree);
        }

        public int Capacity => _slots.Count;
        public int LastId { get => _lastId; set => _lastId = value; }

        /// <summary>
        /// Counted by scanning every slot, so Count and NumFree take time linear in Capacity.
        /// </summary>
        public int Count
        {
            get { int c = 0; foreach (var s in _slots) if (s != null) c++; return c; }
        }

        public int NumFree => Capacity - Count;

        /// <summary>Slot view (null = empty).</summary>
        public T this[int slot] => slot >= 0 && slot < _slots.Count ? _slots[slot] : null;

        public IEnumerable<T> Items
        {
            get { for (int i = 0; i < _slots.Count; i++) if (_slots[i] != null) yield return _slots[i]; }
        }

        public List<T> ToList() { var l = new List<T>(); foreach (var x in _slots) if (x != null) l.Add(x); return l; }

        /// <summary>Add an item, assigning the next Id. Returns the assigned Id.</summary>
        public int Add(T item)
        {
            // With the defaults (capacity 0, grow 10, minFree 1) the first Add finds 0 free slots,
            // appends 10 nulls and puts the item in slot 0, leaving Capacity at 10.
            if (NumFree < _minFree)
                for (int i = 0; i < _grow; i++) _slots.Add(null);
            item.Id = ++_lastId;
            // Items go into the lowest empty slot, so a slot cleared by Remove is reused before
            // any later slot.
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i] == null) { _slots[i] = item; return item.Id; }
            _slots.Add(item);
            return item.Id;
        }

        /// <summary>Restore an item with a preset Id (savegame load).</summary>
        public void AddWithId(T item)
        {
            if (NumFree < 1)
                for (int i = 0; i < _grow; i++) _slots.Add(null);
            // LastId only moves up, so a later Add never hands out an Id at or below a restored
            // one.
            if (item.Id > _lastId) _lastId = item.Id;
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i] == null) { _slots[i] = item; return; }
            _slots.Add(item);
        }

        public int SlotOf(int id)
        {
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i] != null && _slots[i].Id == id) return i;
            return -1;
        }

        public T Find(int id)
        {
            foreach (var t in _slots) if (t != null && t.Id == id) return t;
            return null;
        }

        public bool Contains(int id) => SlotOf(id) >= 0;

        public bool Remove(int id)
        {
            // Slot stays allocated; only the entry is cleared.
            int slot = SlotOf(id);
            if (slot < 0) return false;
            _slots[slot] = null;
            return true;
        }

        public void Clear()
        {
            for (int i = 0; i < _slots.Count; i++) _slots[i] = null;
        }

        /// <summary>Compact & stable-sort non-empty slots: entries to the
        /// front in slot order, stable sort by comparator, fill back.</summary>
        public void Sort(Comparison<T> cmp)
        {
            // Each item keeps its old slot index so that ties in cmp fall back to slot order,
            // which makes the sort stable. Example: slots [A, null, B] with cmp returning 0 end as
            // [A, B, null].
            var items = new List<(T Item, int Slot)>();
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i] != null) items.Add((_slots[i], i));
            items.Sort((a, b) =>
            {
                int c = cmp(a.Item, b.Item);
                return c != 0 ? c : a.Slot.CompareTo(b.Slot);
            });
            for (int i = 0; i < _slots.Count; i++)
                _slots[i] = i < items.Count ? items[i].Item : null;
        }
    }
}
