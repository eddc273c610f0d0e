using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Hall
{
    /// <summary>Registration of the hall rule block onto a <see cref="World"/> -
    /// the systems, the setup step and the rules. Call once at start-up.
    /// The hall registers through the Core extension points, so neither the
    /// generic world nor the generic setup step names it.</summary>
    public static class HallModule
    {
        /// <summary>
        /// The flag is read without the lock by IsRegistered, but it is only written under Lock.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            // Registration adds to the shared factory lists only once, even when it is called from
            // several threads.
            lock (Lock)
            {
                if (_registered) return;
                _registered = true;

                World.SystemFactories.Add(() => new HallSystem());
                World.SystemFactories.Add(() => new HallNightSystem());
                World.SystemFactories.Add(() => new HallNewDaySystem());
                World.SystemFactories.Add(() => new AirportExpansionSystem());
                World.SetupStepFactories.Add(() => new HallSetup());
                World.SystemFactories.Add(() => new HallPlaneSystem());
                World.SystemFactories.Add(() => new HallFlightDisplaySystem());
                World.RuleFactories.Add(HallFlights.RegisterRules);
            }
        }

        public static bool IsRegistered => _registered;

        /// <summary>The hall state of a world, building it when the world has none and
        /// the data carries a hall; null when there is no hall data.</summary>
        public static HallState EnsureHall(World w, HallData data = null)
        {
            // An existing hall is returned as is, so repeated calls do not rebuild it.
            if (w.Hall != null) return w.Hall;
            data = data ?? HallContent.For(w.Data);
            if (data == null) return null;
            // The core hall systems are only added when no "hall" system exists yet, which avoids
            // duplicates. The flight systems and rules are added on every call that builds a hall.
            if (w.Systems.Find("hall") == null)
            {
                w.Systems.Add(new HallSystem());
                w.Systems.Add(new HallNightSystem());
                w.Systems.Add(new HallNewDaySystem());
                w.Systems.Add(new AirportExpansionSystem());
            }
            HallFlights.AddSystems(w);
            HallFlights.RegisterRules(w);
            HallSetup.Create(w, data, firstDay: true);
            return w.Hall;
        }

        private static readonly object Lock = new object();
    }
}
