using System;
using System.Collections.Generic;
using System.Reflection;
using OpenAT.View.Rooms.Framework;

namespace OpenAT.View.Rooms.Framework;

/// <summary>
/// Builds the room graph by reflection: every concrete <see cref="RoomScreen"/>
/// in the loaded assemblies that has a parameterless constructor and a
/// <see cref="RoomAttribute"/> is found once, and a room loader asks for it by
/// id. Adding a room means writing the class - the registry needs no edit. A
/// mod claims an id with <see cref="Register"/> before the view boots.
/// </summary>
public static class RoomRegistry
{
    private static Dictionary<int, Func<RoomScreen>>? _map;

    private static Dictionary<int, Func<RoomScreen>> Map
    {
        get
        {
            if (_map != null) return _map;
            _map = new();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null)!; }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(RoomScreen).IsAssignableFrom(t)) continue;
                    // Types without a parameterless constructor are skipped, since the factory
                    // calls Activator with no arguments.
                    if (t.GetConstructor(Type.EmptyTypes) == null) continue;
                    foreach (RoomAttribute a in t.GetCustomAttributes(typeof(RoomAttribute), false))
                        if (!_map.ContainsKey(a.Id))
                        {
                            // Locals keep each lambda bound to its own type and id rather than the
                            // loop variables.
                            var type = t;          // capture per iteration
                            int id = a.Id;
                            // RoomId is set to the id asked for, so a class with several ids knows
                            // which one it was created as.
                            _map[id] = () => { var r = (RoomScreen)Activator.CreateInstance(type)!; r.RoomId = id; return r; };
                        }
                }
            }
            return _map;
        }
    }

    /// <summary>Lets a mod own a room id the View has never heard of.</summary>
    public static void Register(int id, Func<RoomScreen> create)
        => Map[id] = () => { var r = create(); r.RoomId = id; return r; };

    public static bool Has(int id) => Map.ContainsKey(id);
    public static IEnumerable<int> Ids => Map.Keys;

    /// <summary>Null rather than throwing for an id nothing implements: a save
    /// can record a location the build does not know, and the app falls back
    /// to its desk instead of failing to start.</summary>
    public static RoomScreen? Create(int id)
        => Map.TryGetValue(id, out var create) ? create() : null;
}
