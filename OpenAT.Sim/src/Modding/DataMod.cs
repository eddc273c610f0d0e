/*
 * Turns one JSON mod file into deferred edits that run later against the game: data edits, option
 * edits and per-world hooks added to the registration lists. Compile parses the file, warns about
 * unknown sections and hands each known section to its own compiler in a fixed order. Each
 * compiler checks names, field types and value formats right away, so such errors fail the
 * compile. Lookups that need game data, such as a basedOn plane type, a city or a route end, are
 * checked only when the edit runs. The shared reflection helpers FindField, Fields and
 * ConvertValue resolve JSON keys to public fields and convert the values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using OpenAT.Sim.AI;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// A data mod: ONE .json file => one build step. The file can change options, tunables,
    /// cities (csv numbering), plane types (csv numbering), add routes, and change the robots
    /// (features, actions) WITHOUT a single line of code.
    /// 
    /// A field name is the name of the field in the data class (case-insensitive).
    /// 
    /// {
    ///   "tunables": { "RUSSIA_FLOOD_START": 276, "SEVERITY_SCALE": 100 },
    ///   "options":  { "PlaneBuildupCost": 13000000, "PlaneLifeExtensionAmount": 60 },
    ///   "planeTypes": [
    ///     { "id": 100, "basedOn": 1, "name": "A-380", "engine": 44, "purchasePrice": 215000000 }
    ///   ],
    ///   "cities": [ { "name": "Moscow", "recommended": 1 } ],
    ///   "routes": [ { "from": "Paris", "to": "Madrid", "bothWays": true, "rentFactor": 0.85 } ],
    ///   "robotFeatures": { "Fixing": "XXXXXXXXXX.XXXXXXXXXXXXXXX" },
    ///   "robotTuning":   { "speed": 1.5, "workTicks": { "MaintainStation": 300 },
    ///                      "defaultPicks": ["HireBestEngineer","BuyBestPlane","FixAllPlanes"] }
    /// }
    /// 
    /// "planeTypes" sets fields of an existing plane type (addressed by csv id):
    /// `{ "id": 100, "name": "A-380", "engine": 44 }`. A type that does not exist yet is ADDED
    /// as a copy of the type named by "basedOn" (its graphics and the values not given) and
    /// takes a free plane slot. An existing type with "basedOn" is replaced by such a copy in
    /// its own slot.
    /// </summary>
    public static class DataMod
    {
        /// <summary>
        /// Top-level keys that are recognised; "comment" and "$schema" are accepted but nothing
        /// compiles them, and any other key only produces a log line.
        /// </summary>
        static readonly string[] Sections = { "tunables", "options", "planeTypes", "cities", "routes", "robotFeatures", "robotTuning", "comment", "$schema" };

        /// <summary>
        /// The internal Id of a plane type created here is its csv id plus this offset, e.g. csv
        /// 100 gives 100 + 0x10000000.
        /// </summary>
        const int IdAddPlaneType = 0x10000000;
        /// <summary>
        /// Cities are looked up by csv id plus this offset, both for "cities" entries and for
        /// numeric route ends.
        /// </summary>
        const int IdAddCity = 0x1000000;
        /// <summary>
        /// The lowest Id a newly created route can get; see Route.
        /// </summary>
        const int IdAddRoute = 0x1000000;
        /// <summary>
        /// Plane slots are the indexes 0..29, which FreePlaneSlot scans.
        /// </summary>
        const int MaxPlaneTypes = 30;
        /// <summary>
        /// A new route is flagged NewInDeluxe when either end city has NewInAddOn equal to this
        /// value.
        /// </summary>
        const int NewInCitiesAddOn = 2;
        /// <summary>
        /// Cells in one robot-feature row: 6 base + 1 free + 10 add-on + 10 ATFS = 27.
        /// </summary>
        const int FeatureSources = 27;
        /// <summary>
        /// Column of the free-game level, just after base0..base5 (columns 0-5).
        /// </summary>
        const int FreeGameLevel = 6;

        /// <summary>
        /// Throws FormatException for malformed sections; registers nothing for sections that are
        /// absent.
        /// </summary>
        internal static void Compile(string fileName, string json, ModRegistrations reg, string modId, Action<string> log)
        {
            var root = Json.ParseObject(json);
            foreach (var kv in root.Entries)
            {
                // Matching is case-insensitive. Without a log callback, unknown sections are
                // dropped silently.
                if (Array.FindIndex(Sections, s => string.Equals(s, kv.Key, StringComparison.OrdinalIgnoreCase)) < 0 && log != null)
                    log(modId + ": " + fileName + ": unknown section '" + kv.Key + "' (ignored)");
            }

            // The calls run in this fixed order whatever order the keys have in the file, so the
            // DataEdits of one file run as tunables, plane types, cities, then routes.
            var tun = root.Obj("tunables"); if (tun != null) CompileTunables(tun, reg, modId, log);
            var opt = root.Obj("options"); if (opt != null) CompileOptions(opt, reg);
            var types = root.Arr("planeTypes"); if (types != null) CompilePlaneTypes(types, reg);
            var cities = root.Arr("cities"); if (cities != null) CompileCities(cities, reg);
            var routes = root.Arr("routes"); if (routes != null) CompileRoutes(routes, reg);
            var rf = root.Obj("robotFeatures"); if (rf != null) CompileRobotFeatures(rf, reg, modId, log);
            var rt = root.Obj("robotTuning"); if (rt != null) CompileRobotTuning(rt, reg);
        }

        // ---------------- tunables ----------------

        static void CompileTunables(JsonObject o, ModRegistrations reg, string modId, Action<string> log)
        {
            // Values are checked now and kept as numbers, so the deferred edit never touches the
            // JSON again.
            var sets = new List<KeyValuePair<string, double>>();
            foreach (var kv in o.Entries)
            {
                double v;
                if (!Json.TryNumber(kv.Value, out v))
                    throw new FormatException("tunables." + kv.Key + ": number expected");
                sets.Add(new KeyValuePair<string, double>(kv.Key, v));
            }

            // Runs later against the game data; names are resolved only then because the tunable
            // table is part of that data.
            reg.DataEdits.Add(data =>
            {
                foreach (var kv in sets)
                {
                    // A tunable the game does not define at all is DEFINED with that value instead
                    // of failing the whole compile.
                    if (!data.Tunables.Has(kv.Key))
                    {
                        if (log != null) log(modId + ": unknown tunable '" + kv.Key + "' (defined with this value)");
                        // An unknown name is defined first, so the Set call below always finds it.
                        data.Tunables.Define(kv.Key, kv.Value, null, double.MinValue, double.MaxValue, false);
                    }
                    // A non-null return from Set is a message, which is forwarded to the log.
                    string ret = data.Tunables.Set(kv.Key, kv.Value, modId);
                    if (ret != null && log != null) log(modId + ": " + ret);
                }
            });
        }

        // ---------------- options ----------------

        static void CompileOptions(JsonObject o, ModRegistrations reg)
        {
            // Validated against GameOptions BEFORE the run starts: a wrong
            // name fails the compile with a message, not when the game begins.
            var sets = new List<KeyValuePair<FieldInfo, object>>();
            foreach (var kv in o.Entries)
            {
                // Case-insensitive match against writable public instance fields of GameOptions.
                var f = FindField(typeof(GameOptions), kv.Key);
                if (f == null) throw new FormatException("options: GameOptions has no field '" + kv.Key + "'");
                // The value is converted now, so a wrong type such as a string for a number field
                // fails the compile.
                sets.Add(new KeyValuePair<FieldInfo, object>(f, ConvertValue(kv.Value, f.FieldType, "options." + kv.Key)));
            }
            reg.OptionEdits.Add(opt =>
            {
                // Applies the pre-converted values by reflection in file order.
                foreach (var kv in sets) kv.Key.SetValue(opt, kv.Value);
            });
        }

        // ---------------- planeTypes ----------------

        static readonly string[] PlaneTypeKeys = { "id", "basedOn" };

        /// <summary>
        /// Each plan entry holds the csv id, the basedOn csv id (-1 when not given) and the
        /// converted field sets; "Id" and "Index" cannot be set from the file.
        /// </summary>
        static void CompilePlaneTypes(List<object> items, ModRegistrations reg)
        {
            var plan = new List<ValueTuple<int, int, List<KeyValuePair<FieldInfo, object>>>>();
            foreach (var it in items)
            {
                var o = it as JsonObject; if (o == null) throw new FormatException("planeTypes: object expected");
                if (!o.Has("id")) throw new FormatException("planeTypes: entry without \"id\" (csv id, e.g. 100)");
                // Int truncates, so an id of 100.9 addresses csv 100.
                int csv = o.Int("id", 0);
                // A basedOn given as a negative number counts as not given.
                int basedOn = o.Has("basedOn") ? o.Int("basedOn", 0) : -1;
                plan.Add(new ValueTuple<int, int, List<KeyValuePair<FieldInfo, object>>>(csv, basedOn, Fields(typeof(PlaneType), o, PlaneTypeKeys, "planeTypes[" + csv + "]", "Id", "Index")));
            }

            reg.DataEdits.Add(data =>
            {
                foreach (var p in plan)
                {
                    int csv = p.Item1, basedOn = p.Item2;
                    var fields = p.Item3;
                    // Four cases follow. An existing type without basedOn is edited in place. An
                    // existing type with basedOn becomes a copy of the source in the same slot. A
                    // new type with basedOn becomes a copy in a free slot. A new type without
                    // basedOn throws.
                    var existing = data.PlaneTypeByCsvId(csv);

                    PlaneType pt;
                    if (existing != null && basedOn < 0)
                    {
                        pt = existing; // an existing plane type takes the given fields in place
                    }
                    else
                    {
                        // A NEW plane type is built from a copy of the chosen existing one ("basedOn").
                        PlaneType source;
                        // This check needs the game data, so an unknown basedOn fails when the
                        // edit runs, not at compile.
                        if (basedOn >= 0)
                            source = data.PlaneTypeByCsvId(basedOn) ?? throw new FormatException("planeTypes[" + csv + "]: basedOn " + basedOn + " does not exist");
                        else
                            source = null;
                        // Reached only when basedOn was not given, so existing is null here as
                        // well and the entry is always rejected.
                        if (source == null && existing == null)
                            throw new FormatException("planeTypes[" + csv + "]: a new plane type needs \"basedOn\" (its graphics and missing values are taken from that type)");
                        pt = Copy(source);
                        // Overwrites the Id that Copy took from the source, e.g. csv 100 gives
                        // 0x10000064.
                        pt.Id = csv + IdAddPlaneType;
                        // Replacing keeps the slot of the type it replaces; a new type takes the
                        // highest free slot.
                        pt.Index = existing != null ? existing.Index : FreePlaneSlot(data, csv);
                    }

                    // Given fields are applied after the copy, so they override the values taken
                    // from basedOn.
                    foreach (var kv in fields) kv.Key.SetValue(pt, kv.Value);
                    // Register is called only once all fields, Id and Index are final.
                    data.PlaneTypes.Register(pt);
                }
            });
        }

        /// <summary>
        /// Shallow copy of the writable public instance fields; a field that holds a reference
        /// points to the same object as in the source, and readonly fields keep the values set by
        /// the constructor.
        /// </summary>
        static PlaneType Copy(PlaneType p)
        {
            var q = new PlaneType();
            foreach (var f in typeof(PlaneType).GetFields(Flags)) { if (!f.IsInitOnly) f.SetValue(q, f.GetValue(p)); }
            q.Id = p.Id;
            return q;
        }

        /// <summary>
        /// A new plane type takes the HIGHEST of the 30 slots that no plane type occupies.
        /// </summary>
        static int FreePlaneSlot(GameData data, int csv)
        {
            // Collects the slots every registered plane type occupies.
            var used = new HashSet<int>();
            foreach (var p in data.PlaneTypes.All) used.Add(p.Index);
            // Scans downward from 29. With slots 0..24 taken, the result is 29; with all 30 taken,
            // it throws.
            for (int i = MaxPlaneTypes - 1; i >= 0; i--) { if (!used.Contains(i)) return i; }
            throw new FormatException("planeTypes[" + csv + "]: no free plane slot (at most " + MaxPlaneTypes + " plane types)");
        }

        // ---------------- cities ----------------

        static void CompileCities(List<object> items, ModRegistrations reg)
        {
            // Each plan entry holds the name, the csv id (-1 when absent) and the converted field
            // sets; "id" and "name" only address the city.
            var plan = new List<ValueTuple<string, int, List<KeyValuePair<FieldInfo, object>>>>();
            foreach (var it in items)
            {
                var o = it as JsonObject; if (o == null) throw new FormatException("cities: object expected");
                string name = o.Str("name");
                // When both "id" and "name" are given, the id decides which city is edited, and
                // the name is used only in messages.
                int csv = o.Has("id") ? o.Int("id", 0) : -1;
                if (name == null && csv < 0) throw new FormatException("cities: entry needs \"name\" or \"id\" (csv id)");
                plan.Add(new ValueTuple<string, int, List<KeyValuePair<FieldInfo, object>>>(name, csv, Fields(typeof(City), o, new[] { "id", "name" }, "cities[" + (name ?? csv.ToString(CultureInfo.InvariantCulture)) + "]", "Id", "Index")));
            }

            reg.DataEdits.Add(data =>
            {
                foreach (var p in plan)
                {
                    // Existing cities only: an id addresses Cities by csv id plus IdAddCity, a
                    // name goes through CityByName.
                    var city = p.Item2 >= 0 ? data.Cities.Find(p.Item2 + IdAddCity) : data.CityByName(p.Item1);
                    if (city == null)
                        throw new FormatException("cities: '" + (p.Item1 ?? p.Item2.ToString(CultureInfo.InvariantCulture)) + "' is not in the game data (new cities are not supported: the map, routes and per-airline tables depend on the city table)");
                    // Only the given fields change; the others keep their game values.
                    foreach (var kv in p.Item3) kv.Key.SetValue(city, kv.Value);
                }
            });
        }

        // ---------------- routes ----------------

        static void CompileRoutes(List<object> items, ModRegistrations reg)
        {
            // Each plan entry holds the from and to references, bothWays (default true) and the
            // field sets; the ends, Id, Index and Demand cannot be set as fields.
            var plan = new List<ValueTuple<string, string, bool, List<KeyValuePair<FieldInfo, object>>>>();
            foreach (var it in items)
            {
                var o = it as JsonObject; if (o == null) throw new FormatException("routes: object expected");
                // Str also turns JSON numbers into text, so "from": 12 reaches CityRef as "12" and
                // is read as a csv id.
                string a = o.Str("from"), b = o.Str("to");
                if (a == null || b == null) throw new FormatException("routes: entry needs \"from\" and \"to\" (city names or csv ids)");
                plan.Add(new ValueTuple<string, string, bool, List<KeyValuePair<FieldInfo, object>>>(a, b, o.Bool("bothWays", true), Fields(typeof(RouteDef), o, new[] { "from", "to", "bothWays" }, "routes[" + a + "-" + b + "]", "Id", "Index", "FromCity", "ToCity", "Demand")));
            }

            reg.DataEdits.Add(data =>
            {
                foreach (var p in plan)
                {
                    var from = CityRef(data, p.Item1);
                    var to = CityRef(data, p.Item2);
                    // Compares the resolved City objects by reference.
                    if (from == to) throw new FormatException("routes: " + p.Item1 + "-" + p.Item2 + " starts and ends in the same city");
                    Route(data, from, to, p.Item4);
                    // The reverse route gets the same field values as the forward one.
                    if (p.Item3) Route(data, to, from, p.Item4);
                }
            });
        }

        static City CityRef(GameData data, string s)
        {
            int csv;
            // Any text that parses as an integer is taken as a csv id, so a city name made only of
            // digits cannot be referred to by name.
            var c = int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out csv) ? data.Cities.Find(csv + IdAddCity) : data.CityByName(s);
            if (c == null) throw new FormatException("routes: unknown city '" + s + "'");
            return c;
        }

        static void Route(GameData data, City a, City b, List<KeyValuePair<FieldInfo, object>> sets)
        {
            // Routes are directed, so A-B and B-A are looked up separately.
            var r = data.Routes.Find(x => x.FromCity == a.Id && x.ToCity == b.Id);
            if (r == null)
            {
                // The new Id is the larger of IdAddRoute and the highest existing Id + 1. With Ids
                // 5 and 0x1000003, it is 0x1000004; with only small Ids, it is 0x1000000.
                int id = IdAddRoute;
                foreach (var x in data.Routes) { if (x.Id >= id) id = x.Id + 1; }
                // Rent, Factor and Level defaults apply only to a new route, and the field sets
                // below can override them.
                r = new RouteDef
                {
                    Id = id,
                    Index = data.Routes.Count,
                    Level = 1,
                    FromCity = a.Id,
                    ToCity = b.Id,
                    Rent = 30000,
                    Factor = 1.0,
                    NewInDeluxe = a.NewInAddOn == NewInCitiesAddOn || b.NewInAddOn == NewInCitiesAddOn,
                };
                // The Index set above equals the Count before this Add.
                data.Routes.Add(r);
            }
            // For an existing route, only the fields given in the file change.
            foreach (var kv in sets) kv.Key.SetValue(r, kv.Value);
        }

        // ---------------- robotFeatures ----------------

        static void CompileRobotFeatures(JsonObject o, ModRegistrations reg, string modId, Action<string> log)
        {
            // "Fixing": "XXXX..." (27 chars, the "|" ones are ignored) or { "base1": true, "atfs10": false }
            var cells = new List<ValueTuple<RobotFeature, int, bool>>();
            // Each row becomes (feature, column, on/off) cells, which are applied in order once
            // the world exists.
            foreach (var kv in o.Entries)
            {
                RobotFeature f;
                // Enum.TryParse also accepts numeric text, so IsDefined is what rejects something
                // like "999".
                if (!Enum.TryParse(kv.Key, true, out f) || !Enum.IsDefined(typeof(RobotFeature), f))
                    throw new FormatException("robotFeatures: unknown feature '" + kv.Key + "'");

                var line = kv.Value as string;
                if (line != null)
                {
                    // "|" works only as a visual separator. After removing it, exactly 27 cells
                    // must remain.
                    var s = line.Replace("|", "");
                    if (s.Length != FeatureSources)
                        throw new FormatException(string.Format("robotFeatures.{0}: a row needs {1} cells (base 0-5 | free | add-on 1-10 | ATFS 1-10)", kv.Key, FeatureSources));
                    // Only 'X' or 'x' turns a cell on; any other character, such as '.', turns it
                    // off.
                    for (int i = 0; i < s.Length; i++) cells.Add(new ValueTuple<RobotFeature, int, bool>(f, i, s[i] == 'X' || s[i] == 'x'));
                    continue;
                }
                var row = kv.Value as JsonObject;
                if (row != null)
                {
                    foreach (var c in row.Entries)
                    {
                        // LevelIndex returns -1 for an unknown level name and int.MaxValue for
                        // "all".
                        int col = LevelIndex(c.Key);
                        if (col < 0) throw new FormatException("robotFeatures." + kv.Key + ": unknown level '" + c.Key + "' (base0..base5, free, addon1..addon10, atfs1..atfs10, all or 0..26)");
                        bool v;
                        // Only a JSON boolean is accepted, not 1/0 or "true".
                        if (c.Value is bool) v = (bool)c.Value; else throw new FormatException("robotFeatures." + kv.Key + "." + c.Key + ": true/false expected");
                        // Later cells override earlier ones. For example, { "all": true, "atfs3":
                        // false } sets all 27 columns on, then column 19 off.
                        if (col == int.MaxValue)
                        {
                            for (int i = 0; i < FeatureSources; i++) cells.Add(new ValueTuple<RobotFeature, int, bool>(f, i, v));
                        }
                        else cells.Add(new ValueTuple<RobotFeature, int, bool>(f, col, v));
                    }
                    continue;
                }
                throw new FormatException("robotFeatures." + kv.Key + ": row string or object expected");
            }

            // Runs for each world, because the feature table is a world rule.
            reg.WorldHooks.Add(w =>
            {
                // A rule of another type has no cell table, so the whole section is skipped with a
                // log line.
                var tab = w.Rules.Get<IRobotFeatures>() as RobotFeatureTable;
                if (tab == null)
                {
                    if (log != null) log(modId + ": robotFeatures ignored: the feature rule was replaced by a code mod");
                    return;
                }
                foreach (var c in cells) tab.Set(c.Item1, c.Item2, c.Item3);
            });
        }

        /// <summary>
        /// The column of a level name:
        ///   base0..base5          columns 0-5
        ///   free, freegame        column 6
        ///   addon1..addon10       columns 7-16
        ///   atfs1..atfs10         columns 17-26
        ///   0..26                 the column itself
        ///   all                   every column
        /// </summary>
        static int LevelIndex(string k)
        {
            // Case and surrounding spaces are ignored.
            k = k.Trim().ToLowerInvariant();
            if (k == "all") return int.MaxValue;
            if (k == "free" || k == "freegame") return FreeGameLevel;
            int i;
            if (int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            {
                // A plain number must be a valid column, so "27" or "-1" gives -1.
                return i >= 0 && i < FeatureSources ? i : -1;
            }
            // Reads the integer after the prefix, e.g. "addon3" gives 3. A missing prefix or a
            // non-number tail gives -1.
            int Num(string prefix)
            {
                int n;
                return k.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(k.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
            }
            int b = Num("base"); if (b >= 0 && b <= 5) return b;
            // The add-on levels follow the free column: addon1 is column 7 and addon10 is column
            // 16.
            int a = Num("addon"); if (a >= 1 && a <= 10) return 6 + a;
            // atfs1 is column 17 and atfs10 is column 26.
            int t = Num("atfs"); if (t >= 1 && t <= 10) return 16 + t;
            return -1;
        }

        // ---------------- robotTuning ----------------

        static void CompileRobotTuning(JsonObject o, ModRegistrations reg)
        {
            // workTicks, defaultPicks and plain int/bool fields of RobotTuning are collected
            // separately, then applied together per world.
            var work = new List<ValueTuple<RobotAction, int>>();
            List<RobotAction> picks = null;
            var sets = new List<KeyValuePair<FieldInfo, object>>();
            foreach (var kv in o.Entries)
            {
                if (string.Equals(kv.Key, "workTicks", StringComparison.OrdinalIgnoreCase))
                {
                    var ww = kv.Value as JsonObject;
                    if (ww == null) throw new FormatException("robotTuning.workTicks: object expected");
                    foreach (var e in ww.Entries)
                    {
                        var a = Action(e.Key, "robotTuning.workTicks");
                        double v;
                        if (!Json.TryNumber(e.Value, out v)) throw new FormatException("robotTuning.workTicks." + e.Key + ": number expected");
                        // The tick count is truncated, so 300.7 becomes 300.
                        work.Add(new ValueTuple<RobotAction, int>(a, (int)v));
                    }
                    continue;
                }
                if (string.Equals(kv.Key, "defaultPicks", StringComparison.OrdinalIgnoreCase))
                {
                    var l = kv.Value as List<object>;
                    if (l == null) throw new FormatException("robotTuning.defaultPicks: array expected");
                    picks = new List<RobotAction>();
                    // A non-string element becomes null, which Action rejects.
                    foreach (var e in l) picks.Add(Action(e as string, "robotTuning.defaultPicks"));
                    if (picks.Count == 0) throw new FormatException("robotTuning.defaultPicks: at least one action needed");
                    continue;
                }
                // Any other key must be a writable int or bool field of RobotTuning. The message
                // says "number" for a bool field as well.
                var f = FindField(typeof(RobotTuning), kv.Key);
                if (f == null || (f.FieldType != typeof(int) && f.FieldType != typeof(bool)))
                    throw new FormatException("robotTuning: unknown number '" + kv.Key + "'");
                sets.Add(new KeyValuePair<FieldInfo, object>(f, ConvertValue(kv.Value, f.FieldType, "robotTuning." + kv.Key)));
            }

            reg.WorldHooks.Add(w =>
            {
                var tun = w.AI.Tuning;
                // The indexer adds or replaces only the listed actions; other work ticks stay as
                // they are.
                foreach (var c in work) tun.WorkTicks[c.Item1] = c.Item2;
                // Each world gets its own copy, so a world that changes its list does not affect
                // another world.
                if (picks != null) tun.DefaultPicks = new List<RobotAction>(picks);
                foreach (var kv in sets) kv.Key.SetValue(tun, kv.Value);
            });
        }

        static RobotAction Action(string name, string where)
        {
            RobotAction a;
            // A null name (a non-string entry) or a numeric string that names no member is
            // rejected.
            if (name == null || !Enum.TryParse(name, true, out a) || !Enum.IsDefined(typeof(RobotAction), a))
                throw new FormatException(where + ": unknown robot action '" + name + "'");
            return a;
        }

        // ---------------- fields ----------------

        static FieldInfo FindField(Type t, string name)
        {
            // Only writable public instance fields match. A readonly field counts as missing.
            foreach (var f in t.GetFields(Flags))
            {
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && !f.IsInitOnly) return f;
            }
            return null;
        }

        /// <summary>
        /// Keys in skipKeys are left to the caller, keys in forbidden are rejected, and every other
        /// key must name a field. Values are converted at compile time.
        /// </summary>
        static List<KeyValuePair<FieldInfo, object>> Fields(Type t, JsonObject o, string[] skipKeys, string where, params string[] forbidden)
        {
            var list = new List<KeyValuePair<FieldInfo, object>>();
            foreach (var kv in o.Entries)
            {
                // Skipping comes first, so "id" is read by the caller rather than rejected, even
                // though "Id" is also forbidden.
                if (Array.FindIndex(skipKeys, k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase)) >= 0) continue;
                if (Array.FindIndex(forbidden, k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase)) >= 0)
                    throw new FormatException(where + ": '" + kv.Key + "' cannot be changed");
                var f = FindField(t, kv.Key) ?? throw new FormatException(where + ": " + t.Name + " has no field '" + kv.Key + "'");
                list.Add(new KeyValuePair<FieldInfo, object>(f, ConvertValue(kv.Value, f.FieldType, where + "." + kv.Key)));
            }
            return list;
        }

        static object ConvertValue(object v, Type t, string where)
        {
            try
            {
                // null stays null; numbers and bools are stored as invariant text.
                if (t == typeof(string)) return v == null ? null : v as string ?? Json.ToInvariantString(v);
                // Only a JSON boolean is accepted.
                if (t == typeof(bool)) { if (v is bool) return (bool)v; throw new FormatException("true/false expected"); }
                // An enum takes a case-insensitive member name or a number. The number is
                // truncated to long and passed to Enum.ToObject, and any other value falls through
                // to the number check below.
                if (t.IsEnum)
                {
                    var s = v as string;
                    if (s != null) return Enum.Parse(t, s, true);
                    double e;
                    if (Json.TryNumber(v, out e)) return Enum.ToObject(t, (long)e);
                }
                double d;
                if (!Json.TryNumber(v, out d)) throw new FormatException("number expected");
                if (t == typeof(double)) return d;
                if (t == typeof(float)) return (float)d;
                // Fractions are truncated, e.g. 2.9 gives 2. The checked casts throw on overflow,
                // e.g. 300 for a byte field.
                if (t == typeof(int)) return checked((int)d);
                if (t == typeof(long)) return checked((long)d);
                if (t == typeof(short)) return checked((short)d);
                if (t == typeof(byte)) return checked((byte)d);
                throw new FormatException("fields of type " + t.Name + " cannot be set from data");
            }
            catch (Exception ex) when (!(ex is FormatException) || !((FormatException)ex).Message.StartsWith(where, StringComparison.Ordinal))
            {
                throw new FormatException(where + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Only public instance fields are found, so non-public fields cannot be set from data.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance;
    }
}
