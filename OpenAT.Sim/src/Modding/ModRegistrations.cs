using System;
using System.Collections.Generic;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// What a mod registered: content edits, option edits, world hooks, rooms, screens and
    /// console commands.
    /// </summary>
    public sealed class ModRegistrations
    {
        public readonly List<Action<GameData>> DataEdits = new List<Action<GameData>>();
        public readonly List<Action<GameOptions>> OptionEdits = new List<Action<GameOptions>>();
        public readonly List<Action<World>> WorldHooks = new List<Action<World>>();
        public readonly List<ModRoom> Rooms = new List<ModRoom>();
        public readonly List<ModScreen> Screens = new List<ModScreen>();
        /// <summary>Console commands by name; the factory gets the world and the command's arguments.</summary>
        public readonly Dictionary<string, Func<World, string[], ICommand<World>>> Commands =
            new Dictionary<string, Func<World, string[], ICommand<World>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Appends everything <paramref name="other"/> registered; a command of the same name is replaced.</summary>
        public void AddFrom(ModRegistrations other)
        {
            DataEdits.AddRange(other.DataEdits);
            OptionEdits.AddRange(other.OptionEdits);
            WorldHooks.AddRange(other.WorldHooks);
            Rooms.AddRange(other.Rooms);
            Screens.AddRange(other.Screens);
            foreach (var kv in other.Commands) Commands[kv.Key] = kv.Value;
        }
    }
}
