using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OpenAT.Sim.Data;
using OpenAT.Sim.Modding;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Modding
{
    /// <summary>
    /// Reads mods at startup, before the game's own content is chosen: loaded once, from the
    /// standard roots (see ModLoadOptions.Standard), so a player drops a mod in the folder and starts.
    ///
    /// Two user switches: the command line (-openat-mods <dir>, -openat-nomods), and the disabled
    /// list in player settings. With an empty mod set the startup code takes the path it always took.
    /// </summary>
    public static class ModBoot
    {
        public const string PrefDisabled = "OpenAT.Mods.Disabled";

        /// <summary>The content every screen and the loader read at start.</summary>
        public static ModSet Mods { get; private set; } = new ModSet(null);

        /// <summary>Runs before the first scene loads. A mod that fails to load leaves the game alone:
        /// a broken mod folder must never be a crash before the menu.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Any exception leaves an empty mod set, which means the game starts as it would with
            // no mods.
            try { Load(); }
            catch (Exception e)
            {
                Debug.LogError($"OpenAT mods: loading failed, playing without mods: {e}");
                Mods = new ModSet(null);
            }
        }

        private static void Load()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.FindIndex(args, a => string.Equals(a, "-openat-nomods",
                    StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                Debug.Log("OpenAT mods: off (-openat-nomods)");
                // Mods stays the empty set it was initialised with.
                return;
            }
            var options = ModLoadOptions.Standard(Path.GetDirectoryName(Application.dataPath),
                Application.persistentDataPath);
            // "-openat-mods" can be given more than once; each one adds the following argument as
            // an extra root. A trailing flag with nothing after it is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], "-openat-mods", StringComparison.OrdinalIgnoreCase))
                    options.Roots.Add(args[i + 1]);
            foreach (string id in DisabledIds()) options.Disabled.Add(id);
            options.Log = Debug.Log;

            Mods = ModLoader.Load(options);
            RegisterViewContent(Mods);
        }

        /// <summary>The game data with the active mods applied. Returns the data unchanged when no mods
        /// are loaded, when mods were already applied, or when applying them fails.</summary>
        public static GameData Prepare(GameData data)
        {
            // With no mods installed, the game runs the start-up it always ran.
            if (Mods.All.Count == 0 || data.Mods != null) return data;
            try { return Mods.ApplyData(data); }
            catch (Exception e)
            {
                Debug.LogError($"OpenAT mods: applying to the game data failed: {e}");
                return data;
            }
        }

        private static readonly Dictionary<int, string> RoomNames = new Dictionary<int, string>();
        public static string RoomName(int id) => RoomNames.TryGetValue(id, out string n) ? n : null;

        public static HashSet<string> DisabledIds()
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The setting is a comma-separated list; blanks are dropped and case is ignored, so
            // "A, a" counts once.
            foreach (string id in PlayerPrefs.GetString(PrefDisabled, "").Split(','))
                if (id.Trim().Length > 0) ids.Add(id.Trim());
            return ids;
        }

        public static void SetEnabled(string id, bool on)
        {
            var ids = DisabledIds();
            if (on) ids.Remove(id); else ids.Add(id);
            // Sorting keeps the stored text the same for the same set of ids.
            var sorted = new List<string>(ids); sorted.Sort(StringComparer.Ordinal);
            PlayerPrefs.SetString(PrefDisabled, string.Join(",", sorted));
            PlayerPrefs.Save();
        }

        // ---------------------------------------------------------------- content

        /// <summary>Registers a mod's own rooms and named screens with the View: types in its assemblies
        /// marked with RoomAttribute or ScreenNameAttribute, then the rooms and screens the mod declares.</summary>
        private static void RegisterViewContent(ModSet set)
        {
            foreach (var mod in set.Active)
            {
                foreach (var ass in mod.Assemblies)
                {
                    Type[] types;
                    try { types = ass.GetTypes(); }
                    catch (ReflectionTypeLoadException e)
                    {
                        // When some types fail to load, the types that did load are still
                        // registered.
                        types = Array.FindAll(e.Types, t => t != null);
                    }
                    // Sorting by full name keeps the registration order the same from run to run,
                    // so when two types claim the same id, the outcome is predictable.
                    Array.Sort(types, delegate (Type a, Type b)
                        { return string.CompareOrdinal(a.FullName, b.FullName); });
                    foreach (Type t in types)
                    {
                        // Only types that can be created by Activator.CreateInstance with no
                        // arguments are registered.
                        if (t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null) continue;
                        if (typeof(RoomScreen).IsAssignableFrom(t))
                        {
                            foreach (RoomAttribute r in Attribute.GetCustomAttributes(t, typeof(RoomAttribute), false))
                            {
                                // Copied into its own local so each factory creates its own type.
                                Type tt = t;
                                RoomRegistry.Register(r.Id, () => (RoomScreen)Activator.CreateInstance(tt));
                                // The first attribute-declared type for an id names the room.
                                // Declared rooms below overwrite that name.
                                if (!RoomNames.ContainsKey(r.Id)) RoomNames[r.Id] = mod.Manifest.DisplayName;
                                Debug.Log($"OpenAT mods: {mod.Id}: room {r.Id} ({t.Name})");
                            }
                        }
                        if (typeof(GameScreen).IsAssignableFrom(t))
                        {
                            foreach (ScreenNameAttribute n
                                in Attribute.GetCustomAttributes(t, typeof(ScreenNameAttribute), false))
                            {
                                Type tt = t;
                                ScreenFactory.Register(n.Name, () => (GameScreen)Activator.CreateInstance(tt));
                                Debug.Log($"OpenAT mods: {mod.Id}: screen '{n.Name}' ({t.Name})");
                            }
                        }
                    }
                }
            }
            foreach (ModRoom d in set.Rooms)
            {
                ModRoom room = d;
                RoomRegistry.Register(room.Id, () => (room.Factory() as RoomScreen)
                    ?? throw new InvalidCastException($"mod {room.ModId}: room {room.Id} factory did not return a RoomScreen"));
                // The name comes from the room's own name, then an earlier attribute name, and
                // finally the mod id.
                RoomNames[room.Id] = room.Name ?? RoomName(room.Id) ?? room.ModId;
                Debug.Log($"OpenAT mods: {room.ModId}: room {room.Id}{(room.Name != null ? " \"" + room.Name + "\"" : "")}");
            }
            foreach (ModScreen s in set.Screens)
            {
                ModScreen screen = s;
                ScreenFactory.Register(screen.Name, () => (screen.Factory() as GameScreen)
                    ?? throw new InvalidCastException($"mod {screen.ModId}: screen '{screen.Name}' factory did not return a GameScreen"));
                Debug.Log($"OpenAT mods: {screen.ModId}: screen '{screen.Name}'");
            }
        }

    }
}
