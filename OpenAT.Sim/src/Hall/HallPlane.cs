namespace OpenAT.Sim.Hall
{
    /// <summary>A plane shown in the hall window.</summary>
    public sealed class HallPlane
    {
        public int Airline;
        public int PlaneId;
        public int Ort;
        public Pt Pos;
        /// <summary>target X of the current move.</summary>
        public int TargetX;
        /// <summary>departure hour (255 = none).</summary>
        public int StartHour = 255;
        /// <summary>
        /// -1 means no gate assigned.
        /// </summary>
        public int Gate = -1;
        public int LastLocation = int.MinValue;

        public override string ToString()
            => $"plane {Airline}/{PlaneId} ort {Ort} at {Pos} -> {TargetX} start {StartHour} gate {Gate}";
    }
}
