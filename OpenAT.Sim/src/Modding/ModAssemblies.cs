using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OpenAT.Formats;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// Loads mod assemblies.
    ///
    /// An assembly is loaded from its bytes (with its .pdb when there is one) and cached by
    /// path and write time. References to the host assemblies bind to the ones already
    /// loaded; other references are looked up among the loaded assemblies and then in
    /// every mod folder seen so far.
    /// </summary>
    public static class ModAssemblies
    {
        /// <summary>
        /// Serialised by Lock because the cache and folder list are shared statics, and Resolve can
        /// reenter Load from another thread.
        /// </summary>
        public static Assembly Load(string path, string modFolder)
        {
            lock (Lock)
            {
                Hook();
                // Every mod folder ever passed in becomes a probe location for dependencies of any
                // later assembly.
                if (!Folders.Contains(modFolder)) Folders.Add(modFolder);
                // Cache by path *and* write time, so editing a mod's dlls and saving is enough
                // to reload them.
                var full = Path.GetFullPath(path);
                // Key example: "C:/mods/a/a.dll|638..." ; a rewritten dll gets a new key and loads
                // again, while the earlier Assembly stays loaded.
                var key = full + "|" + File.GetLastWriteTimeUtc(full).Ticks;
                if (ByPath.TryGetValue(key, out var cached)) return cached;
                var raw = File.ReadAllBytes(full);
                var pdb = Path.ChangeExtension(full, ".pdb");
                // Loading from bytes keeps the dll file unlocked on disk and lets its .pdb give
                // symbols to stack traces.
                Assembly asm = File.Exists(pdb) ? Assembly.Load(raw, File.ReadAllBytes(pdb)) : Assembly.Load(raw);
                ByPath[key] = asm;
                return asm;
            }
        }

        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Assembly> ByPath = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> Folders = new List<string>();
        private static bool _hooked;

        /// <summary>Installs the assembly resolver, once.</summary>
        private static void Hook()
        {
            // Not thread-safe on its own; it is only called inside Lock from Load.
            if (_hooked) return;
            _hooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            // Host references always bind to the running host, whatever version the mod was built
            // against.
            if (string.Equals(name, "OpenAT.Sim", StringComparison.OrdinalIgnoreCase)) return typeof(World).Assembly;
            if (string.Equals(name, "OpenAT.Formats", StringComparison.OrdinalIgnoreCase)) return typeof(GameInstall).Assembly;
            // Already loaded (a second folder loading the same intermediate).
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic && string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return a;
            string[] folders;
            // Copied under the lock so probing below and the nested Load do not iterate a list
            // that may change.
            lock (Lock) folders = Folders.ToArray();
            foreach (var folder in folders)
            {
                var candidate = Path.Combine(folder, name + ".dll");
                // Host names are never loaded from a mod folder, so a shipped copy cannot replace
                // the host's.
                if (!File.Exists(candidate) || ModLoader.IsHostAssembly(name)) continue;
                try { return Load(candidate, folder); } catch (Exception) { /* try the next folder */ }
            }
            return null; // let the CLR report the miss, with its own message
        }
    }
}
