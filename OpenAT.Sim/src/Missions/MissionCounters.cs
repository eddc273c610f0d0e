namespace OpenAT.Sim.Missions
{
    /// <summary>
    /// Mission-accounting side channels of a player that the displayed aggregates can't serve:
    /// the order, passenger, freight and mile counts of the ratings and the flag counters.
    /// </summary>
    public sealed class MissionCounters
    {
        public long Orders;          // orders
        public long Passengers;      // passenger boardings
        public long Freight;         // freight orders
        public long ReliefFreight;   // humanitarian freight orders
        public long Miles;           // flown order miles
        public long ServicePoints;   // crew service points, recomputed by the rating
        public long OrderFlights;    // order flights
        /// <summary>
        /// The flag fields are counted by set bits, so at most 32 flags can be represented.
        /// </summary>
        public int ConnectFlags;     // 32-bit connection flags
        public int RocketFlags;      // 32-bit rocket flags
        public int LastRocketFlags;  // the day's rockets
        public int DaysWithoutSabotage; // run of days without sabotage

        public void Clear()
        {
            // Every counter goes back to zero together, including ServicePoints, which the rating
            // will recompute.
            Orders = Passengers = Freight = ReliefFreight = Miles = ServicePoints = OrderFlights = 0;
            ConnectFlags = RocketFlags = LastRocketFlags = DaysWithoutSabotage = 0;
        }
    }
}
