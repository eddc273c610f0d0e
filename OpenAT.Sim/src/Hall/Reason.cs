namespace OpenAT.Sim.Hall;

/// <summary>
/// Why something happened.
/// </summary>
public static class Reason
{
    public const int Player = 0;
    public const int Shopping = 50;
    public const int Leaving = 51;
    public const int Flying = 52;
    public const int SuitcaseExit = 53;
    /// <summary>
    /// Reasons from 50 up are grouped together, leaving 0 for Player; keep new codes out of this
    /// range's gaps only on purpose.
    /// </summary>
    public const int Waypoint = 54;
}

/// <summary>A parsed rune row: which tile toggles which part and its target pose.</summary>
public struct RuneInfo
{
    public int Id;
    public int Par;
    public Pt Pos;
    public Pt Raw;
    /// <summary>
    /// Null when the row names no brick.
    /// </summary>
    public BrickDef? Brick;
}
