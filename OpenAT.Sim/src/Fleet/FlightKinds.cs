namespace OpenAT.Sim.Fleet
{
    /// <summary>The codes of FlightEntry.Kind.</summary>
    public static class FlightKinds
    {
        public const int Empty = 0;
        /// <summary>A flight on a rented route.</summary>
        public const int Route = 1;
        /// <summary>A passenger contract.</summary>
        public const int Order = 2;
        /// <summary>A flight without an order (a transit leg).</summary>
        public const int Transit = 3;
        public const int Freight = 4;
    }

    /// <summary>The crew a plane flies with.</summary>
    public struct CrewState
    {
        public int Pilots;
        public int Attendants;
        public int Quality;
    }

    /// <summary>One incident in a plane's history.</summary>
    public struct PlaneIncidentRecord
    {
        public int Date;
        public int Time;
        public int Code;
    }
}
