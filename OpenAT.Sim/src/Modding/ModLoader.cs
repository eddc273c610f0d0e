/*
 * Turns one or more root folders into a ModSet. Load runs the steps in a fixed order. Discover
 * reads every manifest and sets duplicates and disabled mods aside. Order fails mods with unmet
 * dependencies or cycles and sorts the rest, and SetLoadOrder rearranges the set to match. LoadOne
 * then compiles each mod's data files and loads its assemblies and entry points in that order.
 * Each failure is recorded on its mod through the set, and loading carries on with the next mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// Finds installed mods, works out their order and hands them to the runtime.
    ///
    /// A mod is a folder with a <c>mod.json</c> inside. The loader reads the manifest,
    /// merges any data files into the game definitions and loads any .NET code: the entry
    /// points of the assemblies named in the manifest (or, absent that, of every non-host
    /// .dll in the folder).
    ///
    /// A mod that fails to load is recorded and skipped; the game still runs.
    /// </summary>
    public static class ModLoader
    {
        public static ModSet Load(ModLoadOptions options)
        {
            var set = new ModSet(options.Log);
            var mods = Discover(options, set);
            mods = Order(mods, set);
            set.SetLoadOrder(mods);

            foreach (var m in mods)
            {
                LoadOne(m, options, set);
                // LoadOne may have failed the mod, so only mods still active are reported as
                // loaded.
                if (m.IsActive) Log(set, m);
            }
            // All counts every discovered mod, including disabled, duplicate and failed ones, so
            // this message appears only when no root held any mod.json.
            if (set.All.Count == 0)
                set.Log("no mods found in " + string.Join("; ", options.Roots));
            return set;
        }

        public static ModSet Load(string root, Action<string> log = null)
        {
            var options = new ModLoadOptions { Log = log };
            options.Roots.Add(root);
            return Load(options);
        }

        private static void Log(ModSet set, LoadedMod m)
        {
            var parts = new List<string>();
            if (m.DataFiles.Count > 0) parts.Add(m.DataFiles.Count + " data file(s)");
            if (m.Instances.Count > 0) parts.Add("code: " + string.Join(", ", m.Instances.ConvertAll(i => i.GetType().FullName)));
            set.Log(m.Id + " " + m.Manifest.Version + " loaded (" + (parts.Count > 0 ? string.Join("; ", parts) : "nothing to apply") + ")");
        }

        // ---- discovery --------------------------------------------------------------

        private static List<LoadedMod> Discover(ModLoadOptions options, ModSet set)
        {
            var found = new List<LoadedMod>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in options.Roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                // <root>/mod.json is a mod itself; otherwise every subfolder with a mod.json is one, alphabetically.
                List<string> dirs = new List<string>();
                if (File.Exists(Path.Combine(root, ModManifest.FileName))) dirs.Add(root);
                else
                {
                    var names = Directory.GetDirectories(root);
                    Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                    foreach (var d in names) if (File.Exists(Path.Combine(d, ModManifest.FileName))) dirs.Add(d);
                }
                foreach (var dir in dirs)
                {
                    var m = new LoadedMod();
                    // The mod joins the set before its manifest is read, so even one that fails
                    // here or is skipped below is listed in All.
                    set.Add(m);
                    try { m.Manifest = ModManifest.Read(dir); }
                    catch (Exception e)
                    {
                        // Keep going with just the name, so the mod shows up Failed rather than vanishing.
                        m.Manifest = new ModManifest { Id = Path.GetFileName(dir.TrimEnd('/', '\\')), Directory = dir };
                        set.Fail(m, "mod.json: " + e.Message); continue;
                    }
                    // Ids are compared case-insensitively across all roots, so the first "foo"
                    // found wins and a later "Foo" is marked Duplicate; mods whose manifest failed
                    // never enter this set.
                    if (!seen.Add(m.Id))
                    {
                        m.Status = ModStatus.Duplicate; m.Error = "another mod with id '" + m.Id + "' was found first";
                        set.Log(m.Id + ": skipped (" + dir + "): " + m.Error);
                        continue;
                    }
                    // Either enabled: false in mod.json or the id's presence in options.Disabled
                    // disables the mod.
                    if (!m.Manifest.Enabled || options.Disabled.Contains(m.Id))
                    {
                        m.Status = ModStatus.Disabled;
                        set.Log(m.Id + ": disabled");
                        continue;
                    }
                    // Loaded here means accepted for loading; Order and LoadOne may still turn it
                    // to Failed.
                    m.Status = ModStatus.Loaded;
                    found.Add(m);
                }
            }
            return found;
        }

        // ---- load order -------------------------------------------------------------

        /// <summary>Dependencies first (then <c>loadOrder</c>, then id). Broken dependencies and cycles are failures.</summary>
        private static List<LoadedMod> Order(List<LoadedMod> mods, ModSet set)
        {
            // Check dependencies before ordering, so a hard miss is reported as one.
            bool again = true;
            // Repeats until a pass fails nothing, because failing one mod makes it inactive and
            // can break mods that need it. Example: C needs B and B needs a missing A; if C is
            // checked before B, C passes, B fails, and a second pass then fails C.
            while (again)
            {
                again = false;
                foreach (var m in mods)
                {
                    if (!m.IsActive) continue;
                    foreach (var d in m.Manifest.Dependencies)
                    {
                        // Only active mods satisfy a dependency, matched case-insensitively by id.
                        var dep = mods.Find(x => x.IsActive && string.Equals(x.Id, d.Id, StringComparison.OrdinalIgnoreCase));
                        if (dep == null)
                        {
                            // An absent optional dependency is accepted, but one that is present
                            // is still held to its minimum version below.
                            if (d.Optional) continue;
                            set.Fail(m, "missing dependency " + d); again = true; break;
                        }
                        if (d.MinVersion != null && ModManifest.CompareVersions(dep.Manifest.Version, d.MinVersion) < 0)
                        {
                            set.Fail(m, "dependency " + d + " found in version " + dep.Manifest.Version); again = true; break;
                        }
                    }
                }
            }
            var ordered = new List<LoadedMod>();
            var done = new HashSet<LoadedMod>();
            var todo = mods.FindAll(m => m.IsActive);
            // Each pass picks, among mods whose dependencies are already placed, the one with the
            // lowest loadOrder, with ties going to the ordinally smaller id. Example: A (loadOrder
            // 5) and B (loadOrder 0), where B depends on A, gives A then B despite B's lower
            // number.
            while (todo.Count > 0)
            {
                LoadedMod pick = null;
                foreach (var m in todo)
                {
                    bool ready = true;
                    foreach (var d in m.Manifest.Dependencies)
                    {
                        var dep = todo.Find(x => string.Equals(x.Id, d.Id, StringComparison.OrdinalIgnoreCase));
                        if (dep != null && !done.Contains(dep)) { ready = false; break; }
                    }
                    if (!ready) continue;
                    if (pick == null || m.Manifest.LoadOrder < pick.Manifest.LoadOrder
                        || (m.Manifest.LoadOrder == pick.Manifest.LoadOrder && string.CompareOrdinal(m.Id, pick.Id) < 0)) pick = m;
                }
                // No ready mod means every remaining mod is on a cycle or waits on one; all of
                // them fail and are left out of the order.
                if (pick == null)
                {
                    foreach (var m in todo) set.Fail(m, "dependency cycle");
                    break;
                }
                todo.Remove(pick); done.Add(pick); ordered.Add(pick);
            }
            return ordered;
        }

        // ---- loading one mod ---------------------------------------------------------

        private static void LoadOne(LoadedMod m, ModLoadOptions options, ModSet set)
        {
            // Registrations collect here and join the mod only after every data file and assembly
            // succeeds, so a mod that fails here keeps none of its data edits.
            var reg = new ModRegistrations();
            var dir = m.Manifest.Directory;

            // Data files in folder order: the mod's folder is a drop-in content tree.
            var dataDir = Path.Combine(dir, "data");
            if (Directory.Exists(dataDir))
            {
                var files = Directory.GetFiles(dataDir, "*.json", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (var f in files)
                {
                    // Makes the path relative to the mod folder with forward slashes, e.g.
                    // "<dir>/data/units/tank.json" becomes "data/units/tank.json"; this is the
                    // name given to DataMod.Compile and used in messages.
                    var rel = f.Substring(dir.Length).TrimStart('/', '\\').Replace('\\', '/');
                    try
                    {
                        DataMod.Compile(rel, File.ReadAllText(f), reg, m.Id, set.Log);
                    }
                    catch (Exception e)
                    {
                        set.Fail(m, rel + ": " + e.Message);
                        // The first bad file fails the whole mod, and its code is then never
                        // loaded.
                        return;
                    }
                    m.DataFiles.Add(rel);
                }
            }

            // Code assemblies. A mod whose manifest omits "assemblies" gets every non-host dll.
            var instances = new List<IOpenATMod>();
            List<string> dlls;
            try { dlls = AssemblyFiles(m); }
            catch (Exception e) { set.Fail(m, e.Message); return; }

            // With LoadCode off, a mod that has dlls stays active with its data only; none of its
            // assemblies are loaded.
            if (dlls.Count > 0 && !options.LoadCode) set.Log(m.Id + ": code not loaded (data mods only)");
            else foreach (var dll in dlls)
            {
                Assembly asm;
                try { asm = ModAssemblies.Load(dll, dir); }
                catch (Exception e) { set.Fail(m, Path.GetFileName(dll) + " does not load: " + e.Message); return; }
                m.Assemblies.Add(asm);
                // GetTypes may throw ReflectionTypeLoadException and a throwing constructor a
                // TargetInvocationException; Describe turns either into a readable message.
                try { instances.AddRange(EntryPoints(asm)); }
                catch (Exception e) { set.Fail(m, Path.GetFileName(dll) + ": " + Describe(e)); return; }
            }

            // Data registrations join the mod before RunOnLoad, which merges the entry points' own
            // registrations after them.
            m.Reg.AddFrom(reg);
            if (instances.Count > 0) set.RunOnLoad(m, instances);
        }

        private static List<string> AssemblyFiles(LoadedMod m)
        {
            var dir = m.Manifest.Directory;
            var files = new List<string>();
            if (m.Manifest.Assemblies != null)
            {
                foreach (var f in m.Manifest.Assemblies)
                {
                    var path = Path.Combine(dir, f);
                    // A listed file that is absent fails the mod before any of its assemblies are
                    // loaded.
                    if (!File.Exists(path)) throw new FileNotFoundException("mod.json names " + f + ", which does not exist");
                    files.Add(path);
                }
            }
            else
            {
                // Only the mod folder's top level is searched, in case-insensitive name order.
                var all = Directory.GetFiles(dir, "*.dll");
                Array.Sort(all, StringComparer.OrdinalIgnoreCase);
                foreach (var f in all) if (!IsHostAssembly(Path.GetFileNameWithoutExtension(f))) files.Add(f);
            }
            return files;
        }

        /// <summary>Assemblies the host itself ships, which a mod overwrites at its own risk.</summary>
        internal static bool IsHostAssembly(string n)
        {
            // Exact names are checked first, then prefixes: "System.Text.Json" and
            // "UnityEngine.UI" count as host assemblies, while "SystemTools" does not.
            foreach (var h in HostAssemblies) if (string.Equals(n, h, StringComparison.OrdinalIgnoreCase)) return true;
            return n.StartsWith("UnityEngine", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("Unity.", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase);
        }

        private static readonly string[] HostAssemblies =
            { "OpenAT.Sim", "OpenAT.Formats", "OpenAT.View", "netstandard", "mscorlib", "System", "UnityEngine" };

        /// <summary>Public parameterless classes implementing <see cref="IOpenATMod"/>, in name order.</summary>
        private static List<IOpenATMod> EntryPoints(Assembly asm)
        {
            var types = new List<Type>();
            foreach (var t in asm.GetTypes())
            {
                // Nested public types fail IsPublic and are skipped.
                if (!t.IsClass || t.IsAbstract || !t.IsPublic) continue;
                if (!typeof(IOpenATMod).IsAssignableFrom(t)) continue;
                if (t.GetConstructor(Type.EmptyTypes) == null) continue;
                types.Add(t);
            }
            // Sorting by full name makes entry points run OnLoad in the same order on every load.
            types.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            return types.ConvertAll(t => (IOpenATMod)Activator.CreateInstance(t));
        }

        private static string Describe(Exception e)
        {
            // Only the first loader exception is reported, and only when it is not null; otherwise
            // the general form below is used.
            if (e is ReflectionTypeLoadException tle && tle.LoaderExceptions != null && tle.LoaderExceptions.Length > 0 && tle.LoaderExceptions[0] != null)
                return "types do not load (built against another game version?): " + tle.LoaderExceptions[0].Message;
            if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            return e.GetType().Name + ": " + e.Message;
        }
    }
}
