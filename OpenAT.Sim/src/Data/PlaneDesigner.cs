namespace OpenAT.Sim.Data;

using OpenAT.Formats;
using OpenAT.Sim.Core;
using System; using System.Collections.Generic; using System.Linq;

// ------------- The plane design model (parts + relations)

// one purchasable plane component from a parts table
public sealed class PlanePart
{
    public int Index;
    public int Id;              // design-local id
    public string ShortName;    // category letter + model, e.g. "BH5", "BH25", "HH12"
    public int Cost, Weight, Power, Noise, Maintenance, Seats, Burn;

    public char Category => string.IsNullOrEmpty(ShortName) ? '?' : ShortName[0];
    /// <summary>
    /// Unknown categories, including '?' for an empty name, map to 0.
    /// </summary>
    public int ZBase => ZBaseOf(Category);          // B+10000, C+10010, ...

    public static int ZBaseOf(char category) => category switch
    {
        'B' => 10000, 'C' => 10010, 'H' => 9000,
        'R' => 12000, 'M' => 7500, 'L' => 8000,
        _ => 0
    };

    public override string ToString() => ShortName;
}

// one relation between plane parts: where a part attaches, its offsets,
// its notes and the slots it blocks
public sealed class PartRelation
{
    public int Index;
    /// <summary>
    /// Defaults to -1 so an unresolved relation is recognizable.
    /// </summary>
    public int From = -1;       // load-time id-resolved endpoints, -1 = absent (code 0 or unknown)
    public int Id;
    public int To;
    public int Note1 = 100, Note2 = 100, Note3 = 100;   // 100 = standard configuration
    public string Slot = "";    // which slot of the structure this is
    public int ZAdd;            // z-order offset
    public int Noise;           // noise contribution
    public int Offset2dX, Offset2dY;
    public int Offset3dX, Offset3dY;
    public string BlockedSlots = ""; // pairs of characters, each pair a blocked slot id

    public IEnumerable<int> Notes { get { yield return Note1; yield return Note2; yield return Note3; } }

    public bool Blocks(string slot)
    {
        // Reads characters in pairs; a trailing odd character is ignored. slot needs at least two
        // characters.
        for (int i = 0; i + 1 < BlockedSlots.Length; i += 2)
            if (BlockedSlots[i] == slot[0] && BlockedSlots[i+1] == slot[1]) return true;
        return false;
    }
}

// the note numbers: 100 standard, 101 breaks, 102 breaks xl, 103-108 speed 300-800,
// 109-112 pilots 1-4, 113-116 attendants 4/6/8/10
public static class DesignNote
{
    public const int Standard = 100, Breaks = 101, BreaksXL = 102;
    public const int Speed300 = 103, Speed400 = 104, Speed500 = 105, Speed600 = 106, Speed700 = 107, Speed800 = 108;
    public const int Pilot1 = 109, Pilot2 = 110, Pilot3 = 111, Pilot4 = 112;
    public const int Attendants4 = 113, Attendants6 = 114, Attendants8 = 115, Attendants10 = 116;

    /// <summary>
    /// e.g. note 105 gives 300 + 2 * 100 = 500; notes outside 103..108 give 0.
    /// </summary>
    public static int SpeedCap(int note) =>
        note is >= Speed300 and <= Speed800 ? 300 + (note - Speed300) * 100 : 0;

    /// <summary>
    /// Note 109 gives 1 pilot, 112 gives 4.
    /// </summary>
    public static int Pilots(int note) => note is >= Pilot1 and <= Pilot4 ? note - Pilot1 + 1 : 0;

    public static int Attendants(int note) => note switch
    {
        Attendants4 => 4, Attendants6 => 6, Attendants8 => 8, Attendants10 => 10, _ => 0
    };
}
