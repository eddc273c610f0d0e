using System;
using OpenAT.Formats;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;

namespace OpenAT.Sim.Hall
{
    public static class HallFlights
    {
        /// <summary>Installs the hall's gate count unless a gate count other than the fixed one
        /// is already set.</summary>
        internal static void RegisterRules(World w)
        {
            // A gate count of another type set earlier is kept; only an absent one or the fixed
            // one is replaced.
            if (!w.Rules.Has<IAirportGateCount>() || w.Rules.Get<IAirportGateCount>() is FixedGateCount)
                w.Rules.Set<IAirportGateCount>(new HallGateCount());
        }
        /// <summary>
        /// Each system is added only once, so calling this again does not double hourly repaints.
        /// </summary>
        internal static void AddSystems(World w) { if (w.Systems.Find("hall.planes") == null) w.Systems.Add(new HallPlaneSystem()); if (w.Systems.Find(HallFlightDisplaySystem.SystemName) == null) w.Systems.Add(new HallFlightDisplaySystem()); }

        /// <summary>
        /// Replacing this delegate swaps the link implementation used for a world.
        /// </summary>
        public static Func<World, IHallFlightLink> Factory = w => new HallFlightLink(w);
    }

    /// <summary>Rewrites the flight display strings from the players' plane flight lists every
    /// simulated hour.</summary>
    public sealed class HallFlightDisplaySystem : SimSystem
    {
        public const string SystemName = "hall.flight-displays";
        public override string Name => SystemName;
        public override int Order => 400;
        /// <summary>
        /// Only repaints when the hall's link is this class; other links handle their own boards.
        /// </summary>
        public override void OnHour(World w) { if (w.Hall?.Flights is HallFlightLink link) link.Repaint(); }
    }

    /// <summary>The hall's gate count from its layout, or <see cref="Fallback"/> while there is
    /// no hall.</summary>
    public sealed class HallGateCount : IAirportGateCount
    {
        public int Fallback = 4;
        public int GateCount(World w) => w.Hall == null ? Fallback : w.Hall.Layout.GateCount;
    }
}
