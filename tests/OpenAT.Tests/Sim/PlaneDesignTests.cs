using System.Text;
using OpenAT.Sim.Data;
using Xunit;

namespace OpenAT.Tests.Sim;

public sealed class PlaneDesignTests
{
    private static readonly PlaneDesignCatalog Cat = PlaneDesignCatalog.CreateDefault();

    // (part, parent, relation id in the default catalog)
    private static readonly (string Part, string Parent, int Rel)[] SmallJet =
    {
        ("B1", "", 100), ("C1", "B1", 200), ("H1", "B1", 300), ("R4", "B1", 400), ("L4", "B1", 600),
        ("M1", "R4", 1000), ("M1", "L4", 1010),
    };

    // The .pln layout: name, part count, then per part name, parent, relation index and four positions.
    private static byte[] Pln(string name, params (string Part, string Parent, int Rel)[] parts)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Str(string s) { w.Write(s.Length); w.Write(Encoding.Latin1.GetBytes(s)); }
        Str(name);
        w.Write(parts.Length);
        foreach (var p in parts)
        {
            Str(p.Part);
            Str(p.Parent);
            w.Write(Cat.Relations.FindIndex(r => r.Id == p.Rel));
            w.Write(10); w.Write(20); w.Write(30); w.Write(40);
        }
        return ms.ToArray();
    }

    // S5: a design read from .pln bytes, its figures, and buildability against the catalog.
    [Fact]
    public void PlnDesignHasStatsAndIsBuildable()
    {
        PlaneDesign d = PlaneDesign.ReadPln(Pln("Hopper", SmallJet));

        Assert.Equal("Hopper", d.Name);
        Assert.Equal(7, d.Parts.Count);
        Assert.Equal("R4", d.Parts[5].ParentShortName);
        Assert.Equal(40, d.Parts[5].Pos3dY);
        DesignStats s = d.Stats(Cat);
        Assert.Equal(18_600_000, s.Cost);
        Assert.Equal(45_500, s.Weight);
        Assert.Equal(95, s.Seats);
        Assert.Equal(400, s.Speed);                 // 15200 power × 2000 / 45500 kg = 668, capped by the cockpit's note 104
        Assert.Equal(3, s.Pilots);                  // cockpit note 111
        Assert.Equal(4, s.Attendants);              // fuselage note 113
        Assert.Equal(35_000, s.Tank);               // 5000 kg of wings × 7
        Assert.Equal(2_200, s.Burn);
        Assert.Equal(6_363, s.Range);               // 35000 l × 400 km/h / 2200 l/h
        Assert.Equal(35, s.Noise);                  // parts 31 + engine relations 2 + 2
        Assert.Equal(5, s.Maintenance);
        Assert.True(d.IsBuildable(Cat));
    }

    [Fact]
    public void DesignWithoutEnginesIsNotBuildable()
    {
        PlaneDesign d = PlaneDesign.ReadPln(Pln("Glider", SmallJet[..5]));
        Assert.Equal(PlaneDesign.ErrorNoEngines, d.Error(Cat));
        Assert.False(d.IsBuildable(Cat));
    }

    [Fact]
    public void SecondCockpitInTheTakenSlotDoesNotFit()
    {
        PlaneDesign d = PlaneDesign.ReadPln(Pln("Twin", [.. SmallJet, ("C2", "B1", 201)]));
        Assert.Equal(PlaneDesign.ErrorMisfit, d.Error(Cat));
    }

    [Fact]
    public void PartWithoutItsParentDoesNotFit()
    {
        // The engine hangs on R1 by relation 700, but the wing in the design is R4.
        PlaneDesign d = PlaneDesign.ReadPln(Pln("Odd", [.. SmallJet, ("M1", "R1", 700)]));
        Assert.Equal(PlaneDesign.ErrorMisfit, d.Error(Cat));
    }

    [Fact]
    public void HeavyBodyOnSmallEnginesIsTooWeak()
    {
        PlaneDesign d = PlaneDesign.ReadPln(Pln("Brick",
            ("B2", "", 101), ("C1", "B2", 210), ("H1", "B2", 310), ("R1", "B2", 411), ("L1", "B2", 611),
            ("M1", "R1", 700), ("M1", "L1", 710)));
        Assert.Equal(PlaneDesign.ErrorTooWeak, d.Error(Cat));
    }

    [Fact]
    public void MalformedPlnThrowsWhatGameDataSkips()
    {
        byte[] good = Pln("X", SmallJet);
        Assert.Throws<IndexOutOfRangeException>(() => PlaneDesign.ReadPln(good[..^3]));
        Assert.Throws<ArgumentException>(() => PlaneDesign.ReadPln([.. good, 0]));
        Assert.Throws<ArgumentException>(() => PlaneDesign.ReadPln(BitConverter.GetBytes(-1)));
    }
}
