/*
 * An ordered, case-insensitive key/value map for parsed JSON objects. A list keeps entries in
 * insertion order, and a dictionary maps each key to its list position. Typed accessors return a
 * default when the key is missing or the value has the wrong type.
 */
using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// A parsed object; the keys keep their order and compare case-insensitively.
    /// </summary>
    public sealed class JsonObject
    {
        readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Invariant: _items[_index[key]] is the entry for that key, whatever its case.
        /// </summary>
        readonly Dictionary<string, int> _index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { return _items.Count; } }
        public IReadOnlyList<KeyValuePair<string, object>> Entries { get { return _items; } }

        public void Set(string key, object value)
        {
            int i;
            // Setting an existing key in any case replaces the value at its original position and
            // stores the new key spelling in the entry.
            if (_index.TryGetValue(key, out i)) _items[i] = new KeyValuePair<string, object>(key, value);
            else
            {
                _index[key] = _items.Count;
                _items.Add(new KeyValuePair<string, object>(key, value));
            }
        }

        public bool Has(string key) { return _index.ContainsKey(key); }
        public object this[string key] { get { int i; return _index.TryGetValue(key, out i) ? _items[i].Value : null; } }

        public string Str(string key, string def = null)
        {
            var v = this[key];
            var s = v as string;
            // Numbers and bools are rendered as invariant text; any other type gives def.
            return s != null ? s : (v is double || v is bool) ? Json.ToInvariantString(v) : def;
        }

        public double Num(string key, double def = 0)
        {
            double d;
            return Json.TryNumber(this[key], out d) ? d : def;
        }

        public int Int(string key, int def = 0)
        {
            double d;
            // Truncates, e.g. 2.9 gives 2.
            return Json.TryNumber(this[key], out d) ? (int)d : def;
        }

        public bool Bool(string key, bool def = false)
        {
            var v = this[key];
            // Only a real bool counts; 1 or "true" gives def.
            return v is bool ? (bool)v : def;
        }

        public JsonObject Obj(string key) { return this[key] as JsonObject; }
        public List<object> Arr(string key) { return this[key] as List<object>; }
    }
}
