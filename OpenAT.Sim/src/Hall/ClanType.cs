/*
 * Integer ids for walker animation types, with tests that class an id as a player slot or as a
 * customer type.
 */
namespace OpenAT.Sim.Hall;

/// <summary>The animation-type ids.</summary>
public static class ClanType
{
    public const int Female = 10;
    public const int Male = 11;
    public const int BrownFemale = 18;
    public const int BrownMale = 19;
    public const int Player1 = 21;
    public const int Player4 = 24;
    public const int Suitcase = 30;
    public const int Animation = 40;

    /// <summary>
    /// Only 21 and 24 are named, but the range check makes 22 and 23 players too.
    /// </summary>
    public static bool IsPlayer(int t) => t is >= Player1 and <= Player4;

    public static bool IsCustomer(int t) =>
        t is Female or Male or BrownFemale or BrownMale or Suitcase;
}
