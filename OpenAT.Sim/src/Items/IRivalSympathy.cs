using OpenAT.Sim.Core;

namespace OpenAT.Sim.Items;

/// <summary>
/// Gift-derived sympathy between human rivals.
/// </summary>
public interface IRivalSympathy : IRule
{
    /// <summary>
    /// The order of who and towards matters; sympathy is held per direction.
    /// </summary>
    int Get(World w, int who, int towards);
    /// <summary>
    /// Delta is added to the current value; negative values lower sympathy.
    /// </summary>
    void Change(World w, int who, int towards, int delta);
}
