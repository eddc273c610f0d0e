namespace OpenAT.Sim
{
    /// <summary>
    /// Who runs an airline. Human is 0, the value the flight planner compares with.
    /// </summary>
    public enum Owner
    {
        Human,
        Computer,
        /// <summary>A human at another machine.</summary>
        RemoteHuman,

        // Other names of Human used by callers.
        Player = Human,
        Local = Human,
        One = Human,
        Berta = Human,
    }

    /// <summary>How a takeover treats the bought airline.</summary>
    public enum TakeoverMode
    {
        /// <summary>None is 0, no takeover pending.</summary>
        None,
        /// <summary>The target's operations are merged into the acquirer's.</summary>
        Absorb,
        /// <summary>The target is wound up.</summary>
        Liquidate,

        // The names the bank and the boss use.
        Friendly = Absorb,
        Buyout = Absorb,
        Hostile = Liquidate,
    }
}
