namespace OpenAT.Sim.Hall;

/// <summary>The Plate bitfield constants. A Plate is the room at one map
/// position.</summary>
public static class Plate
{
    /// <summary>
    /// The upper nibble holds the four exit bits, N highest; Bit(d) moves ExitN right by d, so 0
    /// gives 0x80 and 3 gives 0x10.
    /// </summary>
    public const int ExitN = 0x80;
    public const int ExitE = 0x40;
    public const int ExitS = 0x20;
    public const int ExitW = 0x10;
    public const int Exits = 0xF0;
    public const int Customers = 0x08;
    public const int Players = 0x04;
    public const int Occupied = 0x02;
    public const int Special = 0x01;
    /// <summary>
    /// 0xFC is Exits plus Customers plus Players (0xF0|0x08|0x04); Occupied and Special start
    /// cleared.
    /// </summary>
    public const byte Initial = 0xFC; // exits | customers | players

    public const int Rows = 16;
    public const int SpareColumns = 20;

    // The tile geometry.
    public const int TileW = 44;
    public const int TileH = 22;
    public const int OffsetX = 42;

    /// <summary>The exit bit for the given 4-bucket (0=N,1=E,2=S,3=W).</summary>
    public static int Bit(int dir4) => ExitN >> dir4;
}
