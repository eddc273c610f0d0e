namespace OpenAT.Sim.Airport
{
    /// <summary>A player's branch office in one city.  <c>Rank</c> 0 means no branch.</summary>
    public struct RentCity
    {
        public int Rank;
        public int Rent;
        public int Image;
        /// <summary>
        /// Uses the same test as the code elsewhere that reads Rank directly.
        /// </summary>
        public bool Owned => Rank != 0;
    }
}
