using System;

namespace OpenAT.Sim.Modding
{
    /// <summary>A room a mod adds: its room number, a name and a factory for its screen object.</summary>
    public sealed class ModRoom
    {
        public int Id;
        public string ModId;
        /// <summary>Shown for the room; null takes the mod's name.</summary>
        public string Name;
        /// <summary>Creates the room screen (a View room object).</summary>
        public Func<object> Factory;
    }
}
