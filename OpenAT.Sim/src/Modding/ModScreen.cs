using System;

namespace OpenAT.Sim.Modding
{
    /// <summary>A named screen a mod adds, with a factory for its screen object.</summary>
    public sealed class ModScreen
    {
        public string ModId;
        public string Name;
        /// <summary>Creates the screen (a View screen object).</summary>
        public Func<object> Factory;
    }
}
