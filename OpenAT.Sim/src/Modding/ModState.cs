using System;

namespace OpenAT.Sim.Modding
{
    /// <summary>
    /// Per-world state of mods, kept in World.Extensions under a key (and saved with the world).
    /// </summary>
    public static class ModState
    {
        /// <summary>The state stored under <paramref name="key"/>; created the first time it is asked for.</summary>
        public static T Get<T>(World w, string key) where T : class, new()
        {
            if (w.Extensions.TryGetValue(key, out var o) && o is T t) return t;
            var created = new T();
            w.Extensions[key] = created;
            return created;
        }
    }
}
