namespace OpenAT.Sim.Airport
{
    /// <summary>The board of the auction table a bid goes to.</summary>
    public enum AuctionKind
    {
        Gate,
        City,
        Route,
    }
}
