/*
 * Checks that game data and hall tables load from an install folder. One test reads the made-up
 * install in the repository. The others either feed in-memory CSV bytes straight to the parsers,
 * or write small files into a temporary folder and load that folder as an install. Tmp writes each
 * text as Latin-1 bytes and returns a GameInstall over the folder, and Dispose deletes the folder
 * after each test.
 */
using System.Text;
using OpenAT.Formats;
using OpenAT.Sim.Data;
using OpenAT.Sim.Hall;
using Xunit;

namespace OpenAT.Tests.Sim;

public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder name. The folder
    /// exists only once a file is written into it, which is why Dispose checks for it first.
    /// </summary>
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "openat-install-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_tmp)) Directory.Delete(_tmp, true); }

    private static GameInstall MadeUp() => new GameInstall(Repo.Install);

    private GameInstall Tmp(params (string Rel, string Text)[] files)
    {
        foreach (var (rel, text) in files)
        {
            string path = Path.Combine(_tmp, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Latin-1 turns each character into one byte, so the parsers see exactly the
            // characters of the test strings.
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(text));
        }
        // Files written earlier into the same folder, like the binary segment file in
        // HallTablesSkipShortRowsAndFallBack, become part of this install too.
        return new GameInstall(_tmp);
    }

    /// <summary>
    /// A header line "h" and two full city rows with ids 1 and 2. Slicing off the first two
    /// characters drops the header, so the rows can follow another header.
    /// </summary>
    private const string TwoCities = "h\n1;Alpha;R;1;ALP;AAA;-;0;0;p;0;100;0;0;0;0;1000;0\n2;Beta;R;1;BET;BBB;-;0;0;p;0;100;10;0;0;0;1000;0\n";

    // S1: the made-up install loads into the tables its files hold.
    [Fact]
    public void MadeUpInstallLoads()
    {
        GameInstall install = MadeUp();
        GameData data = GameData.Load(install);

        Assert.Equal(11, data.Cities.Count);
        City berlin = data.CityByName("berlin");
        Assert.Equal((City.IdBase + 1, "BLN", 13, 52, 3000), (berlin.Id, berlin.ShortCode, berlin.GlobeX, berlin.GlobeY, berlin.OfficeRent));
        Assert.Null(berlin.Wave);
        Assert.Equal(8, data.PlaneTypes.Count);
        PlaneType av500 = data.PlaneTypeByCsvId(105);
        Assert.Equal((26, 220, 8300), (av500.Index, av500.Seats, av500.Range));
        Assert.Equal("long range twin; reaches New York from Europe", av500.Comment);
        Assert.Equal(56, data.Routes.Count);                      // both directions of 28 rows
        Assert.Equal(["Berlin", "London"], new[] { data.Cities[data.Routes[0].FromCity].Name, data.Cities[data.Routes[0].ToCity].Name });
        // Each route must be flyable by at least one plane type. A type's range is multiplied by
        // 1000 before it is compared with CityGeo.Distance.
        Assert.All(data.Routes, r => Assert.Contains(data.PlaneTypes.All,
            t => CityGeo.Distance(data.Cities[r.FromCity], data.Cities[r.ToCity]) <= t.Range * 1000));
        Assert.Equal((60, 16), (data.PlaneNamesPreferred.Count, data.PlaneNamesFallback.Count));
        Assert.Equal(37, data.DesignCatalog.Parts.Count);          // no builds.csv: the built-in parts

        HallData hall = HallData.Load(install);
        Assert.Equal(ClanType.Player1, hall.Clans[89].Type);
        Assert.Equal(8, hall.Clans[89].FrameCount(ClanDef.Walk));
        Assert.Equal(4, hall.Brick(720).Frames.Length);
        var layout = new HallLayout(hall, 2, HallLayout.DefaultLevels());
        Assert.Equal(8, layout.GateCount);
        foreach (int room in new[] { 10, 11, 40, 41, 80, 84, 85, 100, 101, 102, 103, 104, 105, 107, 109, 110, 111, 112, 118, 121, 123, 125 })
            Assert.True(layout.HasRune(2033, room), "room " + room);
        Assert.False(layout.HasRune(2033, 115));                  // the space agency comes only in 5 and 20
        Assert.True(new HallLayout(hall, 20, HallLayout.DefaultLevels()).HasRune(2033, 115));
    }

    // A route to a city the table lacks aborts the load; a repeated city id too; a short city row
    // is skipped without taking an index.
    [Fact]
    public void BadCityAndRouteRowsFail()
    {
        var data = new GameData();
        // The rows are: header, a three-field row with id 9, Alpha, Beta. The short row takes no
        // index, so Alpha gets index 0 and Beta index 1.
        data.LoadCities(CsvTable.Parse(Encoding.Latin1.GetBytes("h\n9;Short;R\n" + TwoCities[2..]), true, true));
        Assert.Equal(1, data.CityByName("Beta").Index);
        // The route row names Gamma, which is not among the loaded cities, and the exception
        // message must name it.
        var e = Assert.Throws<FormatException>(() => data.LoadRoutes(CsvTable.Parse(Encoding.Latin1.GetBytes("h\n1;Alpha;Gamma;1000;1.0\n"), true, true)));
        Assert.Contains("Gamma", e.Message);
        // TwoCities plus a third row that reuses id 2 must throw.
        Assert.Throws<FormatException>(() => new GameData().LoadCities(CsvTable.Parse(Encoding.Latin1.GetBytes(TwoCities + "2;Again;R;1;AGN;CCC;-;0;0;p;0;1;0;0;0;0;1;0\n"), true, true)));
    }

    // builds.csv and relation.csv override by position: a short row keeps the built-in part yet
    // uses up its position.
    [Fact]
    public void DesignOverridesKeepPositionsPastShortRows()
    {
        GameInstall install = Tmp(
            ("data/builds.csv", "1000;B1;7\n1001;B2;1;2;3;4;5;6;7\n"),
            ("data/relation.csv", "100;-;B1;11;12;13;14;101;102;103;-7\n"));
        PlaneDesignCatalog cat = PlaneDesignCatalog.Load(install);
        Assert.Equal(10000000, cat.Part("B1").Cost);
        Assert.Equal((1, 6, 7), (cat.Part("B2").Cost, cat.Part("B2").Seats, cat.Part("B2").Burn));
        PartRelation r = cat.Relations[0];
        // The slot comes back as "B*" even though the row says B1.
        Assert.Equal((11, 14, 101, -7, "B*"), (r.Offset2dX, r.Offset3dY, r.Note1, r.Noise, r.Slot));
    }

    // brick.csv: a short row is skipped and a ':' wait time makes a brick triggered; a missing
    // segment falls back to the next lower difficulty.
    [Fact]
    public void HallTablesSkipShortRowsAndFallBack()
    {
        var seg = new MemoryStream();
        var w = new BinaryWriter(seg);
        w.Write(1); w.Write(0);
        // Read back below as brick 7 at (100, 200) with par 3.
        w.Write(0x10000000 + 7); w.Write(100); w.Write(200); w.Write((byte)3);
        w.Write(0); w.Write(1); w.Write(0); w.Write(0);       // cut count 1, flag 0: not used
        Directory.CreateDirectory(Path.Combine(_tmp, "misc"));
        // Written straight to disk as binary, because Tmp only writes text; the Tmp call that
        // follows adds to the same folder.
        File.WriteAllBytes(Path.Combine(_tmp, "misc", "Cafe101.dat"), seg.ToArray());
        GameInstall install = Tmp(
            ("data/brick.csv", "h\n5;short;x;0\n7;Lamp;x;0;0;1;2;0;0;0;0;0;0;0;0;LAMP0:3 LAMP1:5\n"),
            ("data/clan.csv", "h\n"));

        HallData hall = HallData.Load(install);
        // Brick 5's row has only four fields, so no brick is loaded for it.
        Assert.Null(hall.Brick(5));
        BrickDef lamp = hall.Brick(7);
        // The wait times 3 and 5 in "LAMP0:3 LAMP1:5" add up to 8.
        Assert.Equal((HallData.MaxClans, 8), (lamp.Triggered, lamp.WaitSum));
        Assert.Equal(1, lamp.LoopFrame(10));                  // (10 / 2) % 8 = 5: past the 3 ticks of frame 0
        SegmentFile f = hall.Segment(5, 3, 1);
        Assert.Equal("Cafe101.dat", f.Name);
        Assert.Equal((7, 100, 200, (byte)3, false), (f.Records[0].BrickId, f.Records[0].X, f.Records[0].Y, f.Records[0].Par, f.Records[0].Used));
        // With 0 as the second argument no segment file is found, unlike the call with 3 above.
        Assert.Null(hall.Segment(5, 0, 1));
    }
}
