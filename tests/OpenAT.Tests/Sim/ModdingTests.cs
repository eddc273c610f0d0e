/*
 * Checks that ModLoader reads mod folders from a temporary root and that their data files edit a
 * GameData built from one CSV plane type. A folder with a bad mod.json or a bad data file is
 * marked Failed while the other mods stay active. A failed mod's edits, including those from its
 * valid files, do not reach the data.
 */
using System.Text;
using OpenAT.Formats;
using OpenAT.Sim.Data;
using OpenAT.Sim.Modding;
using Xunit;

namespace OpenAT.Tests.Sim;

public sealed class ModdingTests : IDisposable
{
    /// <summary>
    /// Each test writes its mod folders directly under this root, which Dispose deletes afterwards.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "openat-mods-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    private void Write(string rel, string text)
    {
        string path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Builds a GameData holding only the CSV plane type with id 1, the base that the mod edits
    /// apply to.
    /// </summary>
    private static GameData DataWithOnePlaneType()
    {
        var data = new GameData();
        string row = "1;Maker;Jet;photo;1;0;0;1970;30;40;10;70;120;800;5000;2x Fan;100;2;3;20000;2500;15000000;1.0;a comment";
        data.LoadPlaneTypes(CsvTable.Parse(Encoding.ASCII.GetBytes("header\r\n" + row + "\r\n"), true, true));
        return data;
    }

    // S14: a manifest and a data mod in a folder, loaded by ModLoader and applied to the game data.
    [Fact]
    public void DataModFromFolderChangesGameData()
    {
        Write("alpha/mod.json", "{ \"id\": \"test.alpha\", \"version\": \"1.2.0\", \"name\": \"Alpha\" }");
        Write("alpha/data/types.json", """
            {
              "planeTypes": [ { "id": 1, "price": 123456, "seats": 99 },
                              { "id": 7, "basedOn": 1, "name": "Jet XL" } ],
              "tunables": { "shares.startPrice": 77 }
            }
            """);

        // ApplyData applies the loaded mods' edits to the given data and returns it.
        ModSet set = ModLoader.Load(_root);
        var data = set.ApplyData(DataWithOnePlaneType());

        Assert.Equal(1, set.ActiveCount);
        // The signature entry is the manifest id and version joined by a space.
        Assert.Equal("test.alpha 1.2.0", Assert.Single(set.Signature()));
        PlaneType jet = data.PlaneTypeByCsvId(1);
        Assert.Equal(123456, jet.Price);
        Assert.Equal(99, jet.Seats);
        PlaneType xl = data.PlaneTypeByCsvId(7);
        Assert.Equal("Jet XL", xl.Name);
        Assert.Equal(123456, xl.Price);             // copied from its basedOn type after that type's edit
        Assert.Equal(28, xl.Index);                 // the highest free slot (the csv type holds 29)
        Assert.Equal(77, data.Tunables.Int("shares.startPrice"));
    }

    [Fact]
    public void BadManifestJsonFailsOnlyThatMod()
    {
        // The trailing comma makes this JSON invalid.
        Write("bad/mod.json", "{ \"id\": \"test.bad\", }");
        Write("good/mod.json", "{ \"id\": \"test.good\" }");

        ModSet set = ModLoader.Load(_root);

        // Without a readable id, the failed mod is known by its folder name.
        LoadedMod bad = Assert.Single(set.All, m => m.Id == "bad");
        Assert.Equal(ModStatus.Failed, bad.Status);
        Assert.StartsWith("mod.json: JSON:", bad.Error);
        Assert.Equal(1, set.ActiveCount);
        Assert.NotNull(set.Find("test.good"));
    }

    [Fact]
    public void BadDataFileFailsTheModAndKeepsNoEdits()
    {
        Write("m/mod.json", "{ \"id\": \"test.m\" }");
        Write("m/data/a.json", "{ \"tunables\": { \"shares.startPrice\": 5 } }");
        // noSuchField is not a plane type field, so b.json fails even though a.json is valid.
        Write("m/data/b.json", "{ \"planeTypes\": [ { \"id\": 1, \"noSuchField\": 1 } ] }");

        ModSet set = ModLoader.Load(_root);
        var data = set.ApplyData(DataWithOnePlaneType());

        Assert.Equal(ModStatus.Failed, set.All[0].Status);
        Assert.Contains("data/b.json", set.All[0].Error);
        // The tunable stays at 100, not a.json's 5, because the failed mod's edits are dropped as
        // a whole.
        Assert.Equal(100, data.Tunables.Int("shares.startPrice"));
    }
}
