using OpenAT.Sim.Core;

namespace OpenAT.Sim.Missions;

/// <summary>
/// A mission's driver: the cumulative rating and victory test.
/// </summary>
public interface IMissionRule : IRule
{
    /// <summary>
    /// The campaign's cumulative rating for a player. <c>other</c> is the
    /// rival flag.
    /// </summary>
    long Rating(World w, Player p, bool other = false);

    /// <summary>
    /// Whether the player has won this campaign.
    /// </summary>
    bool HasWon(World w, Player p);
}
