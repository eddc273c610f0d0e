/*
 * Holds fixed open and close times in game ticks as integer constants; several share a value, and
 * ReisClose, at 1020000, is the latest.
 */
namespace OpenAT.Sim.Hall;

/// <summary>Opening-hours day constants, in game ticks.</summary>
public static class OpeningHours
{
    public const int DutyOpen = 600000;
    public const int DutyClose = 960000;
    public const int ArabOpen = 660000;
    public const int LastClose = 960000;
    public const int MuseOpen = 660000;
    public const int ReisClose = 1020000;
    public const int MaklClose = 960000;
    public const int WerbOpen = 720000;
}
