using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OpenAT.Sim;

namespace OpenAT.View.UI
{
    /// <summary>
    /// The inventory slots over whatever the simulation keeps: the player's
    /// Items field or property, else the "items" extension.
    /// </summary>
    public static class Inventory
    {
        /// <summary>Slots on the Attention line.</summary>
        public const int Slots = 6;

        /// <summary>Empty slot, and any index outside 0..254.</summary>
        public const int Empty = 255;

        /// <summary>Reads one slot, Empty past the end or on an unset one.</summary>
        public static int At(Player p, int slot)
        {
            IList<int> items = Get(p);
            // A list shorter than Slots leaves the remaining slots Empty.
            if (slot < 0 || slot >= items.Count) return Empty;
            int i = items[slot];
            // Negative or out-of-range values read as Empty, and 255 itself means Empty.
            return i >= 0 && i < Empty ? i : Empty;
        }
        /// <summary>The player's item slots,
        /// whatever shape the record keeps them in; anything unreadable
        /// reads empty rather than stopping the screen.</summary>
        static IList<int> DefaultGet(Player p)
        {
            if (p == null) return Array.Empty<int>();
            object v = null;
            Type t = p.GetType();
            FieldInfo f = t.GetField("Items");
            if (f != null) v = f.GetValue(p);
            else
            {
                PropertyInfo pr = t.GetProperty("Items");
                if (pr != null) v = pr.GetValue(p);
            }
            // Only if neither a field nor a property yielded a value.
            if (v == null) p.Extensions.TryGetValue("items", out v);
            // A byte array is copied to ints, so writes to the result do not reach the player.
            if (v is byte[] arr) return Array.ConvertAll(arr, x => (int)x);
            // An int list is handed back as is, so writes reach the record.
            if (v is IList<int> ints) return ints;
            if (v is IList<byte> bytes)
            {
                int[] copy = new int[bytes.Count];
                for (int i = 0; i < copy.Length; i++) copy[i] = bytes[i];
                return copy;
            }
            return Array.Empty<int>();
        }

        /// <summary>Reads a player's item list; replaceable.</summary>
        public static System.Func<Player, System.Collections.Generic.IList<int>> Get = DefaultGet;
    }
}
