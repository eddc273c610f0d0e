using System;
using System.Collections.Generic;
using System.Reflection;

namespace OpenAT.View.UI.Dialog
{
    /// <summary>
    /// Marks a dialog script and names the talkers it serves, so a script is found
    /// wherever it lives.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DialogScriptAttribute : Attribute
    {
        public readonly int[] Talkers;
        public DialogScriptAttribute(params int[] talkers) { Talkers = talkers; }
    }

    /// <summary>
    /// Keyed by talker id. Scripts are found by [DialogScript], once: any concrete
    /// script with a parameterless constructor that names its talker is live. The
    /// first script found for a talker wins; Register overrides.
    /// </summary>
    public static class DialogScripts
    {
        static Dictionary<int, IDialogScript> _map;
        /// <summary>
        /// Discovery runs lazily on first use and then is cached. Assemblies loaded after that are
        /// never scanned.
        /// </summary>
        static Dictionary<int, IDialogScript> Map => _map ?? (_map = Discover());

        static Dictionary<int, IDialogScript> Discover()
        {
            var map = new Dictionary<int, IDialogScript>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }

                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(IDialogScript).IsAssignableFrom(t)) continue;
                    // A script without a parameterless constructor is skipped silently, because
                    // Activator could not create it.
                    if (t.GetConstructor(Type.EmptyTypes) == null) continue;
                    var a = t.GetCustomAttribute<DialogScriptAttribute>();
                    if (a == null) continue;
                    // A single instance serves every talker named in the attribute, so any state
                    // it holds is shared between them.
                    var instance = (IDialogScript)Activator.CreateInstance(t);
                    foreach (int talker in a.Talkers)
                        if (!map.ContainsKey(talker)) map[talker] = instance;
                }
            }
            return map;
        }

        /// <summary>
        /// Register replaces any script already mapped, and it forces discovery first so that later
        /// discovery cannot overwrite it.
        /// </summary>
        public static void Register(int talker, IDialogScript script) => Map[talker] = script;
        public static IDialogScript Get(int talker) => Map.TryGetValue(talker, out var s) ? s : null;
    }
}
