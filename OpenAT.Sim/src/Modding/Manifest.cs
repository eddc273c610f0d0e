/*
 * Reads a mod's mod.json into a ModManifest with its dependency list, checks ids and compares
 * version strings. Read loads the file from the mod folder and has Parse do the JSON work. It then
 * fills in the folder and, when the manifest gave no id, the folder's name. Parse accepts each
 * dependency either as a string such as "Mod.Id>=1.2" or as an object with id, version and
 * optional fields. CompareVersions later decides whether a found version meets such a minimum.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// A mod's manifest: <c>mod.json</c> in the mod's folder.
    ///
    /// Everything in it is optional: a manifest without an id gives the mod its folder name.
    /// </summary>
    public sealed class ModManifest
    {
        public const string FileName = "mod.json";

        public string Id;
        public string Name;
        public string Version = "0.0.0";
        public string Author;
        public string Description;
        public int LoadOrder;
        public readonly List<ModDependency> Dependencies = new List<ModDependency>();
        public bool Enabled = true;
        /// <summary>Assembly file names (relative to the mod folder) to load; null = every non-host dll.</summary>
        public List<string> Assemblies;
        /// <summary>Absolute folder the mod lives in (set by the loader, not the manifest).</summary>
        public string Directory;

        public string DisplayName { get { return string.IsNullOrEmpty(Name) ? Id : Name; } }
        public override string ToString() { return Id + " " + Version; }

        public static ModManifest Read(string folder)
        {
            var m = Parse(File.ReadAllText(Path.Combine(folder, FileName)));
            m.Directory = folder;
            // Trailing slashes are trimmed first, so a folder given as "mods/Foo/" still yields
            // "Foo" rather than an empty name; an id taken from the folder is not checked with
            // ValidId.
            if (string.IsNullOrEmpty(m.Id)) m.Id = Path.GetFileName(folder.TrimEnd('/', '\\'));
            return m;
        }

        public static ModManifest Parse(string json)
        {
            var o = Json.ParseObject(json);
            var m = new ModManifest
            {
                Id = o.Str("id"),
                Name = o.Str("name"),
                Version = o.Str("version", "0.0.0"),
                Author = o.Str("author"),
                Description = o.Str("description"),
                LoadOrder = o.Int("loadOrder"),
                Enabled = o.Bool("enabled", true)
            };
            if (m.Id != null) m.Id = m.Id.Trim();
            // Only an id that is present is checked, after trimming, so " my.mod " is accepted as
            // "my.mod" while "my mod" throws.
            if (m.Id != null && !ValidId(m.Id)) throw new FormatException("mod.json: id '" + m.Id + "' may only contain letters, digits, '.', '-' and '_'");
            var deps = o.Arr("dependencies");
            if (deps != null) foreach (var d in deps)
            {
                // Dependency entries that are neither strings nor objects are skipped without
                // error.
                if (d is string s) m.Dependencies.Add(ParseDependency(s));
                else if (d is JsonObject jo)
                {
                    var dep = ParseDependency(jo.Str("id") ?? throw new FormatException("mod.json: dependency without id"));
                    // The object's version field, when present, replaces any minimum written in
                    // its id string; a leading ">=" and spaces are then stripped, so ">= 1.2"
                    // becomes "1.2".
                    dep.MinVersion = jo.Str("version", dep.MinVersion);
                    dep.MinVersion = dep.MinVersion == null ? null : dep.MinVersion.TrimStart('>', '=', ' ');
                    dep.Optional = jo.Bool("optional");
                    m.Dependencies.Add(dep);
                }
            }
            var asm = o.Arr("assemblies");
            if (asm != null)
            {
                m.Assemblies = new List<string>();
                // Non-string entries are dropped; an empty array gives an empty list, meaning no
                // assemblies at all, unlike an absent field, which leaves null.
                foreach (var a in asm) if (a is string s) m.Assemblies.Add(s);
            }
            return m;
        }

        /// <summary>"Mod.Id>=1.2" or "Mod.Id" (no constraint).</summary>
        private static ModDependency ParseDependency(string s)
        {
            s = s.Trim();
            var op = s.IndexOf(">=", StringComparison.Ordinal);
            // Splits at the first ">=": "Core.Lib >= 2.0" gives id "Core.Lib" and minimum "2.0";
            // dependency ids are not checked with ValidId.
            if (op >= 0) return new ModDependency { Id = s.Substring(0, op).Trim(), MinVersion = s.Substring(op + 2).Trim() };
            return new ModDependency { Id = s };
        }

        /// <summary>Ids may only contain letters, digits, '.', '-' and '_'.</summary>
        public static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var c in id) if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_') return false;
            return true;
        }

        /// <summary>Compares versions part by part: numerically where both parts are numbers, ordinally otherwise.</summary>
        public static int CompareVersions(string a, string b)
        {
            var left = (a ?? "0").Split('.', '-', '+');
            var right = (b ?? "0").Split('.', '-', '+');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                var l = i < left.Length ? left[i] : "0";
                var r = i < right.Length ? right[i] : "0";
                // Missing parts count as "0", so "1.2" equals "1.2.0", and "1.10" beats "1.9"
                // because 10 > 9. For "1.0-beta" against "1.0", "beta" is not a number, so it is
                // compared ordinally with "0"; 'b' sorts after '0', which makes the beta the
                // greater version.
                int c = int.TryParse(l, out var ln) && int.TryParse(r, out var rn) ? ln.CompareTo(rn) : string.CompareOrdinal(l, r);
                if (c != 0) return c;
            }
            return 0;
        }
    }

    public sealed class ModDependency
    {
        public string Id;
        public string MinVersion;
        public bool Optional;
        public override string ToString() { return Id + (MinVersion != null ? ">=" + MinVersion : "") + (Optional ? " (optional)" : ""); }
    }
}
