namespace OpenAT.Sim.Data;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A plane put together from parts in the designer, or read from a .pln file (the mission
/// designs misc/pl45.pln and misc/pl48.pln). Each part names its catalog part, its parent part
/// and the catalog relation it is attached by.
/// </summary>
public sealed class PlaneDesign
{
    public string Name = "";
    public List<DesignPart> Parts = new List<DesignPart>();

    // Error() results: the "Misc" text shown under the designer's figures. 0 = buildable.
    public const int ErrorNoBody = 8220;        // no fuselage
    public const int ErrorMisfit = 8221;        // a part is unknown, has no parent or sits in a taken slot
    public const int ErrorNoCockpit = 8222;
    public const int ErrorNoTail = 8223;
    public const int ErrorNoWings = 8224;       // a right and a left wing are both needed
    public const int ErrorNoEngines = 8225;
    public const int ErrorTooWeak = 8226;       // the engines do not carry the weight

    /// <summary>The fuel the wings hold: litres per kg of wing.</summary>
    public const int TankPerWingKg = 7;
    /// <summary>Speed in km/h = net power × SpeedFactor / weight in kg, then capped by the parts' speed notes.</summary>
    public const int SpeedFactor = 2000;

    /// <summary>Deep copy.</summary>
    public PlaneDesign Clone()
    {
        var copy = new PlaneDesign { Name = Name };
        foreach (var p in Parts)
            copy.Parts.Add(new DesignPart
            {
                ShortName = p.ShortName, ParentShortName = p.ParentShortName, RelationIndex = p.RelationIndex,
                Pos2dX = p.Pos2dX, Pos2dY = p.Pos2dY, Pos3dX = p.Pos3dX, Pos3dY = p.Pos3dY,
            });
        return copy;
    }

    /// <summary>
    /// The design's figures from its catalog parts and relations:
    /// cost, weight, seats, burn, noise and maintenance are the parts' sums (noise also counts the
    /// relations' noise); the tank is the wings' weight × 7 litres; pilots and attendants come from
    /// the relation notes; speed is net power × 2000 / weight, capped by the lowest speed note,
    /// 0 without net power; range is the distance the tank lasts at that speed and burn.
    /// Parts the catalog does not know count nothing.
    /// </summary>
    public DesignStats Stats(PlaneDesignCatalog cat)
    {
        var s = new DesignStats();
        long power = 0, wingWeight = 0;
        int speedCap = int.MaxValue;
        foreach (var dp in Parts)
        {
            PlanePart part = cat.Part(dp.ShortName);
            if (part == null) continue;
            s.Cost += part.Cost;
            s.Weight += part.Weight;
            s.Seats += part.Seats;
            s.Burn += part.Burn;
            s.Noise += part.Noise;
            s.Maintenance += part.Maintenance;
            power += part.Power;
            if (part.Category == 'R' || part.Category == 'L') wingWeight += part.Weight;

            if (dp.RelationIndex < 0 || dp.RelationIndex >= cat.Relations.Count) continue;
            PartRelation rel = cat.Relations[dp.RelationIndex];
            s.Noise += rel.Noise;
            foreach (int note in rel.Notes)
            {
                s.Pilots += DesignNote.Pilots(note);
                s.Attendants += DesignNote.Attendants(note);
                int cap = DesignNote.SpeedCap(note);
                if (cap > 0 && cap < speedCap) speedCap = cap;
            }
        }
        if (s.Burn < 0) s.Burn = 0;
        s.Tank = (int)Math.Min(int.MaxValue, wingWeight * TankPerWingKg);
        if (power > 0 && s.Weight > 0)
            s.Speed = (int)Math.Min(speedCap, power * SpeedFactor / s.Weight);
        if (s.Speed > 0 && s.Burn > 0)
            s.Range = (int)Math.Min(int.MaxValue, (long)s.Tank * s.Speed / s.Burn);
        return s;
    }

    /// <summary>
    /// 0 when the design can be built from the catalog, else the first fault found as a "Misc"
    /// text id: no fuselage, a part that does not fit (unknown, relation not for this part, parent
    /// missing, or its slot blocked by another part), no cockpit, no tail, not both wings,
    /// no engine, or too little power to fly.
    /// </summary>
    public int Error(PlaneDesignCatalog cat)
    {
        bool body = false, cockpit = false, tail = false, right = false, left = false, engine = false;
        foreach (var dp in Parts)
        {
            switch (cat.Part(dp.ShortName)?.Category)
            {
                case 'B': body = true; break;
                case 'C': cockpit = true; break;
                case 'H': tail = true; break;
                case 'R': right = true; break;
                case 'L': left = true; break;
                case 'M': engine = true; break;
            }
        }
        if (!body) return ErrorNoBody;
        for (int i = 0; i < Parts.Count; i++)
            if (!Fits(cat, i)) return ErrorMisfit;
        if (!cockpit) return ErrorNoCockpit;
        if (!tail) return ErrorNoTail;
        if (!right || !left) return ErrorNoWings;
        if (!engine) return ErrorNoEngines;
        if (Stats(cat).Speed <= 0) return ErrorTooWeak;
        return 0;
    }

    public bool IsBuildable(PlaneDesignCatalog cat) => Error(cat) == 0;

    // Part i is a catalog part, attached by a relation made for it, its parent is in the design,
    // and no other part's relation blocks its slot.
    private bool Fits(PlaneDesignCatalog cat, int i)
    {
        DesignPart dp = Parts[i];
        int index = cat.IndexOfPart(dp.ShortName);
        if (index < 0 || dp.RelationIndex < 0 || dp.RelationIndex >= cat.Relations.Count) return false;
        PartRelation rel = cat.Relations[dp.RelationIndex];
        if (rel.To != index) return false;
        if (rel.From >= 0 && !Parts.Exists(q => q != dp && q.ShortName == cat.Parts[rel.From].ShortName)) return false;
        if (rel.Slot.Length < 2) return true;
        for (int j = 0; j < Parts.Count; j++)
        {
            int r = Parts[j].RelationIndex;
            if (j != i && r >= 0 && r < cat.Relations.Count && cat.Relations[r].Blocks(rel.Slot)) return false;
        }
        return true;
    }

    /// <summary>
    /// Reads a .pln design. Layout, little-endian:
    /// <code>
    ///   int32 length, bytes   design name (Latin-1)
    ///   int32                 part count (0..256)
    ///   per part:
    ///     int32 length, bytes short name of the part (e.g. "B2"), at most 16
    ///     int32 length, bytes short name of its parent, at most 16 (empty for the fuselage)
    ///     int32               relation index into the catalog's relations
    ///     int32 × 4           2D x, 2D y, 3D x, 3D y position
    /// </code>
    /// Throws ArgumentException for a layout it does not recognise (bad lengths or counts,
    /// bytes left over) and IndexOutOfRangeException for a file that ends early.
    /// </summary>
    public static PlaneDesign ReadPln(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        int at = 0;
        var d = new PlaneDesign { Name = Str(data, ref at, 255) };
        int count = I32(data, ref at);
        if (count < 0 || count > 256) throw new ArgumentException("pln: bad part count " + count);
        for (int i = 0; i < count; i++)
        {
            var p = new DesignPart
            {
                ShortName = Str(data, ref at, 16),
                ParentShortName = Str(data, ref at, 16),
                RelationIndex = I32(data, ref at),
            };
            p.Pos2dX = I32(data, ref at);
            p.Pos2dY = I32(data, ref at);
            p.Pos3dX = I32(data, ref at);
            p.Pos3dY = I32(data, ref at);
            d.Parts.Add(p);
        }
        if (at != data.Length) throw new ArgumentException("pln: " + (data.Length - at) + " bytes left over");
        return d;
    }

    /// <summary>Writes the design in the .pln layout that <see cref="ReadPln"/> reads.</summary>
    public byte[] WritePln()
    {
        var b = new List<byte>();
        void I(int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 24)); }
        void S(string s) { byte[] t = Encoding.Latin1.GetBytes(s ?? ""); I(t.Length); b.AddRange(t); }
        S(Name);
        I(Parts.Count);
        foreach (var p in Parts)
        {
            S(p.ShortName);
            S(p.ParentShortName);
            I(p.RelationIndex);
            I(p.Pos2dX); I(p.Pos2dY); I(p.Pos3dX); I(p.Pos3dY);
        }
        return b.ToArray();
    }

    private static int I32(byte[] b, ref int at)
    {
        int v = b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24;
        at += 4;
        return v;
    }

    private static string Str(byte[] b, ref int at, int max)
    {
        int n = I32(b, ref at);
        if (n < 0 || n > max) throw new ArgumentException("pln: bad text length " + n);
        if (at + n > b.Length) throw new IndexOutOfRangeException("pln: file ends inside a text");
        string s = Encoding.Latin1.GetString(b, at, n);
        at += n;
        return s;
    }
}
