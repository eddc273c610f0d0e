namespace OpenAT.Sim.Core;

/// <summary>
/// The part of the day the clock is in: Morning (frozen, briefing), Playing (09:00 to the
/// evening), Evening and Night, then Morning again.
/// </summary>
public enum DayState
{
    /// <summary>Morning is 0, the default value.</summary>
    Morning,
    Playing,
    Evening,
    Night,

    // Other names the screens use for the same states.
    Loading = Morning,
    Working = Playing,
    Day = Playing,
    Planning = Playing,
    Afternoon = Playing,
}
