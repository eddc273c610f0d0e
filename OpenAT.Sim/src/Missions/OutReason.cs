namespace OpenAT.Sim.Missions;

/// <summary>
/// How a mission eliminates a player.
/// </summary>
public enum OutReason
{
    /// <summary>Knocked down by image.</summary>
    Image = 1,
    /// <summary>Out of money.</summary>
    Bankrupt = 2,
    /// <summary>Taken over by the other player.</summary>
    Absorbed = 3,
    /// <summary>Wound up by the government.</summary>
    Liquidated = 4,
    Insolvent = Bankrupt,
    Takeover = Absorbed,
}
