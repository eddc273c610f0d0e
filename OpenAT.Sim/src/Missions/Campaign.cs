namespace OpenAT.Sim.Missions;

/// <summary>
/// The three mission campaigns, plus <c>None</c> when no mission runs.
/// </summary>
public enum Campaign
{
    /// <summary>
    /// None is -1 so that 0 stays the base campaign.
    /// </summary>
    None = -1,
    Base = 0,
    AddOn = 1,
    Atfs = 2,
}
