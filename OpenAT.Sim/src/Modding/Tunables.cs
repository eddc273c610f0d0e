using System;
using System.Collections.Generic;
using OpenAT.Sim.Save;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// The mod system's extension settings: a flat map of named numbers the core
    /// would otherwise hard-code — the kerosene market's start price and clamps, route
    /// demand, the finance and share start values, plane wear and incident costs.
    /// A missionpack overrides any tunable by name: the value lives in one place, every
    /// reader consults it through the map, and an override is just a later Set().
    ///
    /// Values are doubles; integers round-trip exactly through double far past any
    /// tunable's magnitude. Overrides are clamped to their declared range. The defaults
    /// must be reproduction-neutral: nothing moves while the tunables are consulted but
    /// not overridden.
    /// </summary>
    [NotSaved]
    public sealed class Tunables
    {
        /// <summary>
        /// Each entry's default must lie inside its own min and max, since Define stores the
        /// default without passing it through Set's clamp.
        /// </summary>
        public static readonly IReadOnlyList<TunableDef> BuiltIn = new[]
        {
            // kerosene market: the game-start price and its clamps
            new TunableDef("kerosene.start", 500, min: 1, max: 100000, integer: true, description: "Kerosene market price per barrel at game start (economy.md §2.3); history[9] = start + 8."),
            new TunableDef("kerosene.min", 300, min: 1, max: 100000, integer: true, description: "Lowest kerosene market price (economy.md §12.1 clamp)."),
            new TunableDef("kerosene.max", 700, min: 1, max: 100000, integer: true, description: "Highest kerosene market price (economy.md §12.1 clamp)."),
            // routes
            new TunableDef("route.demandFactor", 4.27, min: 0, max: 1000, description: "Route demand target = potential × this (contracts-and-routes.md §3.2)."),
            new TunableDef("route.potentialPercent", 100, min: 0, max: 100000, integer: true, description: "Route passenger potential in percent (contracts-and-routes.md §3.2; 100 = original)."),
            // finance: starting cash and the loan / deposit interest rates
            new TunableDef("finance.startMoneyPercent", 100, min: 0, max: 100000, integer: true, description: "Starting cash of every airline in percent of the mission's value (economy.md §2.3)."),
            new TunableDef("finance.loanRateDelta", 0, min: -100, max: 100, integer: true, description: "Percentage points added to the mission's loan interest rate (economy.md §5.3)."),
            new TunableDef("finance.savingsRateDelta", 0, min: -100, max: 100, integer: true, description: "Percentage points added to the mission's deposit interest rate (economy.md §5.3)."),
            // the share price at game start
            new TunableDef("shares.startPrice", 100, min: 1, max: 1_000_000, integer: true, description: "Share price at game start (economy.md §2.3)."),
            // plane wear, incidents and fuel
            new TunableDef("fleet.wearPercent", 100, min: 0, max: 10000, integer: true, description: "Plane wear per departure in percent (planes-and-flights.md §7.1)."),
            new TunableDef("incident.seasonalCost", 75000, min: 0, max: 1e9, integer: true, description: "Cost of a seasonal incident (planes-and-flights.md incidents)."),
            new TunableDef("incident.qualityImageLoss", 2, min: -1000, max: 1000, integer: true, description: "Image lost by a quality incident."),
            new TunableDef("fuel.tankStartCapacity", 100, min: 0, max: 1e8, integer: true, description: "Kerosene tank capacity (barrels) at game start (economy.md §12.2)."),
        };

        readonly List<TunableDef> _defs = new List<TunableDef>();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Kerosene.start" is a different,
        /// undeclared key from "kerosene.start".
        /// </summary>
        readonly Dictionary<string, int> _index = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// The four lists run in parallel: the index stored in _index addresses the same slot in
        /// _defs, _values and _source, so they are only ever appended together.
        /// </summary>
        readonly List<double> _values = new List<double>();
        /// <summary>
        /// A null source marks a value no pack has set; Set with a null source also resets it to
        /// null.
        /// </summary>
        readonly List<string> _source = new List<string>();

        /// <summary>The built-in tunables, each at its reproduction-neutral default.</summary>
        public static Tunables CreateDefault()
        {
            var t = new Tunables();
            foreach (var d in BuiltIn) t.Define(d);
            return t;
        }

        public IReadOnlyList<TunableDef> Defs => _defs;

        public bool Has(string key) => key != null && _index.ContainsKey(key);

        /// <summary>The definition of a tunable, or null for an unknown key.</summary>
        public TunableDef Def(string key) => _index.TryGetValue(key, out var i) ? _defs[i] : null;

        /// <summary>
        /// Declares a tunable. A tunable already declared keeps its definition and its value.
        /// </summary>
        public void Define(TunableDef def)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            // The first definition wins, so a pack redeclaring a built-in key can change its value
            // only through Set and never its range or default.
            if (_index.ContainsKey(def.Key)) return;
            _index[def.Key] = _defs.Count;
            _defs.Add(def);
            _values.Add(def.Default);
            _source.Add(null);
        }

        public void Define(string key, double def, string description = null, double min = double.MinValue, double max = double.MaxValue, bool integer = false)
            => Define(new TunableDef(key, def, description, min, max, integer));

        // ---- read --------------------------------------------------------

        /// <summary>The current value. An unknown key is a programming error.</summary>
        public double Get(string key)
        {
            // This overload throws for a null key too, because Dictionary rejects null lookups;
            // only Has guards against null.
            if (_index.TryGetValue(key, out var i)) return _values[i];
            throw new KeyNotFoundException("unknown tunable " + key);
        }

        /// <summary>The current value, or <paramref name="fallback"/> for an undeclared key.</summary>
        public double Get(string key, double fallback)
            => _index.TryGetValue(key, out var i) ? _values[i] : fallback;

        /// <summary>
        /// The cast truncates toward zero, and a value outside the int range gives an unspecified
        /// result, so an integer tunable with a range past int (such as incident.seasonalCost up to
        /// 1e9 or more) should be read with Long.
        /// </summary>
        public int Int(string key) => (int)Get(key);

        /// <summary>An undeclared key reads as <paramref name="fallback"/> — a core that consults a tunable a pack removed must not halt.</summary>
        public int Int(string key, int fallback) => _index.TryGetValue(key, out var i) ? (int)_values[i] : fallback;

        /// <summary>
        /// An integral tunable, losslessly: every declared integer round-trips exactly through double.
        /// </summary>
        public long Long(string key) => (long)Get(key);

        /// <summary>Whether the tunable still equals its built-in default.</summary>
        public bool IsDefault(string key) => _index.TryGetValue(key, out var i) && _values[i] == _defs[i].Default;

        /// <summary>Who last overrode the tunable (a pack's name), or null at the default.</summary>
        public string SourceOf(string key) => _index.TryGetValue(key, out var i) ? _source[i] : null;

        // ---- write -------------------------------------------------------

        /// <summary>
        /// An override: NaN is refused and the value left as it was; an integer tunable
        /// is rounded to the nearest integer; anything outside the declared range is
        /// clamped to it. Returns the warning — <c>tunable &lt;name&gt;: &lt;why&gt;</c> —
        /// or null when the value was taken as sent. Throws for an undeclared key.
        /// </summary>
        public string Set(string key, double value, string source = null)
        {
            if (!_index.TryGetValue(key, out var i)) throw new KeyNotFoundException("unknown tunable " + key);
            var def = _defs[i];
            string warning = null;
            // NaN is checked first because every comparison with NaN is false, so the range test
            // below would let it through unclamped.
            if (double.IsNaN(value)) return "tunable " + key + ": not a number (ignored)";
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            if (def.Integer && value != Math.Round(value)) { value = Math.Round(value); warning = $"tunable {key}: rounded to {value}"; }
            // A clamp warning replaces a rounding warning, so only the last adjustment is
            // reported; for example 100000.7 on kerosene.max is rounded to 100001 and then clamped
            // to 100000, and only the clamp is reported. Infinity is clamped like any other
            // out-of-range value.
            if (value < def.Min || value > def.Max) { value = Math.Max(def.Min, Math.Min(def.Max, value)); warning = "tunable " + key + ": clamped to " + value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            _values[i] = value; _source[i] = source;
            return warning;
        }

        /// <summary>A deep copy: a Set() after the copy touches only its own values.</summary>
        public Tunables Clone()
        {
            var n = new Tunables();
            // The definitions are shared between the copies rather than duplicated; only the
            // values and sources are independent.
            n._defs.AddRange(_defs);
            foreach (var kv in _index) n._index[kv.Key] = kv.Value;
            n._values.AddRange(_values);
            n._source.AddRange(_source);
            return n;
        }

        /// <summary>Every tunable differing from its default, with its source.</summary>
        public IEnumerable<string> Changes()
        {
            // The exact double comparison means a value set back to its default no longer counts
            // as a change, whatever source set it.
            for (int i = 0; i < _defs.Count; i++)
                if (_values[i] != _defs[i].Default)
                    yield return _defs[i].Key + "=" + _values[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + (_source[i] == null ? "" : " (" + _source[i] + ")");
        }
    }
}
