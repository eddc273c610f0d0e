using OpenAT.Formats;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    /// <summary>A hall event docking image points from an airline.</summary>
    public sealed class HallImagePenalty : ISimEvent
    {
        /// <summary>
        /// Points are the image points taken from that airline.
        /// </summary>
        public readonly int Airline, Points;

        public HallImagePenalty(int airline, int points)
        {
            Airline = airline;
            Points = points;
        }
    }

    /// <summary>A hall event asking the presentation layer to play a gate video of the given
    /// kind at a gate.</summary>
    public sealed class HallGateVideo : ISimEvent
    {
        /// <summary>
        /// Gate video kinds carried in Kind.
        /// </summary>
        public const int Show = 0, Hand = 1, Trap = 2;
        public readonly int Gate, Kind;

        public HallGateVideo(int gate, int kind)
        {
            Gate = gate;
            Kind = kind;
        }
    }
}
