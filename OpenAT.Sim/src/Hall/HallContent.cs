using System;
using System.Runtime.CompilerServices;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Hall
{
    /// <summary>Attaches hall data to a world's <see cref="GameData"/>, so the
    /// wiring code (setup step, hall systems) resolves it from the world
    /// alone. When no hall data is found, <see cref="World.Hall"/> stays
    /// unset and the world is untouched.</summary>
    public static class HallContent
    {
        /// <summary>
        /// Entries are weakly keyed, so attached hall data lives only as long as its GameData.
        /// </summary>
        private static readonly ConditionalWeakTable<GameData, HallData> Table =
            new ConditionalWeakTable<GameData, HallData>();

        public static void Attach(GameData data, HallData hall)
        {
            // Remove before Add makes Attach replace an entry. Add alone throws when the key
            // already exists.
            Table.Remove(data);
            Table.Add(data, hall);
        }

        /// <summary>The hall data carried by a game data, or null.</summary>
        public static HallData For(GameData data)
        {
            if (data == null) return null;
            if (Table.TryGetValue(data, out var h)) return h;
            // fall back to the host's resolver and remember its result
            var loaded = Resolver?.Invoke(data);
            if (loaded != null) Attach(data, loaded);
            return loaded;
        }

        /// <summary>Resolves hall data for a game data when none is attached.</summary>
        public static System.Func<GameData, HallData> Resolver;
    }
}
