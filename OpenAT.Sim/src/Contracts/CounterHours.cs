using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// Counter opening hours. The last-minute counter closes at 16:00 and all day on weekday 5
/// (Saturday, with Mon=0..Sun=6).
/// </summary>
public static class CounterHours
{
    public static bool LastMinuteOpen(World w)
        => w.Clock.Weekday != 5 && w.Clock.Time < GameClock.At(16, 0);

    // travel agency: open until 17:00, any weekday
    public static bool TravelAgencyOpen(World w) => w.Clock.Time < GameClock.At(17, 0);

    /// <summary>A player has a branch in a city if they rent it or a cooperating player
    /// still in the game does.</summary>
    public static bool HasBranch(World w, Player p, int cityIndex)
    {
        if (cityIndex < 0 || cityIndex >= p.RentCities.Length) return false;
        // Home city is excluded before rank, so renting there never counts.
        if (w.CityIdAt(cityIndex) == w.HomeCity) return false;   // home has no branch
        if (p.RentCities[cityIndex].Rank != 0) return true;
        // cooperating players' facilities count too
        for (var i = 0; i < Player.Count; i++)
        {
            var ally = w.Players[i];
            // Allied rent counts only when this player cooperates with them and they are still in
            // the game.
            if (i != p.Index && p.Cooperates[i] && !ally.IsOut
                && cityIndex < ally.RentCities.Length && ally.RentCities[cityIndex].Rank != 0)
                return true;
        }
        return false;
    }
}
