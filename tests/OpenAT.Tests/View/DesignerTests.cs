/*
 * Tests for the plane designer. The first test drives the player process with a click script and
 * then checks the saved design file and the money spent. The other tests call PlaneDesignEditor
 * and PlaneDesignLibrary directly, with the default catalog and a fixed 40 × 40 part size. Each
 * test instance gets its own temporary data directory, which is deleted in Dispose.
 */
using OpenAT.Sim.Data;
using OpenAT.View.Rooms.Designer;
using Xunit;

namespace OpenAT.Tests.View;

public sealed class DesignerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes into a fresh directory.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("openat-data-").FullName;
    private readonly PlaneDesignCatalog _cat = PlaneDesignCatalog.CreateDefault();

    public void Dispose() => Directory.Delete(_data, true);

    // Parts without art are 40 × 40 on the board, as in the editor room.
    private PlaneDesignEditor Editor() => new(_cat, new PlaneDesign { Name = "Test" }, _ => (40, 40));

    /// <summary>
    /// Each part is snapped from the same board point (250, 180), so where it lands depends only on
    /// the slots the design already enables.
    /// </summary>
    private static void Put(PlaneDesignEditor ed, params string[] parts)
    {
        foreach (string p in parts) ed.Place(p, ed.FindSnap(p, 250, 180), false);
    }

    // V9 (designer): build a plane from the strips in the editor, OK saves it, Stan sells one of it.
    [Fact]
    public void DesignSaveAndBuyAtTheDesigner()
    {
        string script = "wait 30; money 100000000; room 125; wait 5; click 100 200; wait 5; "
            // each strip's middle picks its first usable variant, the board's middle places it
            + "click 64 400; click 250 180; click 191 400; click 250 180; click 318 400; click 250 180; "
            + "click 445 400; click 250 180; click 572 400; click 250 180; click 620 170; wait 5; "
            // Stan: greeting, 'buy', two lines, the first design of the list, 'one plane'
            + "click 300 100; wait 90; click 300 200; wait 10; click 300 379; wait 90; click 300 200; wait 90; "
            + "click 300 200; wait 30; click 426 144; wait 30; click 300 374; wait 90; planes; log; quit";
        // The script runs inside the player. Its saves and designs go under _data, so they can be
        // inspected after it quits.
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-auto", script);

        Assert.Equal(0, exit);
        var designs = new PlaneDesignLibrary(Path.Combine(_data, DesignFiles.Folder), _cat).Buildable();
        var (file, design) = Assert.Single(designs);
        Assert.Equal("data.plane", file);
        Assert.Equal(6, design.Parts.Count);            // fuselage, cockpit, tail, both wings, an engine
        // The script ends with "planes"; the purchase must leave three lines naming a p0 plane.
        Assert.Equal(3, output.Split('\n').Count(l => l.Contains("OpenAT test: p0 plane")));
        // The trailing space stops a longer number that merely starts with the expected balance
        // from matching.
        Assert.Contains("money " + (100_000_000 - design.Stats(_cat).Cost) + " ", output);
    }

    [Fact]
    public void UnbuildableAndUnreadableDesignsAreNotOffered()
    {
        var lib = new PlaneDesignLibrary(Path.Combine(_data, "lib"), _cat);
        var ed = Editor();
        Put(ed, "B1", "C1", "H1", "R4", "M1");
        lib.Save("data.plane", ed.Design);
        ed.Design = new PlaneDesign { Name = "Body only" };
        Put(ed, "B1");
        lib.Save(lib.NewFileName(), ed.Design);
        // Two bytes are not a readable design, so Load gives null and Buildable skips the file.
        File.WriteAllBytes(Path.Combine(lib.Directory, "data2.plane"), new byte[] { 1, 2 });

        var (file, design) = Assert.Single(lib.Buildable());
        Assert.Equal("data.plane", file);
        Assert.Equal("Test", design.Name);
        Assert.Null(lib.Load("data2.plane"));
        Assert.Equal(PlaneDesign.ErrorNoCockpit, lib.Load("data1.plane").Error(_cat));
    }

    [Fact]
    public void APartOnADisabledSlotDoesNotSnap()
    {
        var ed = Editor();
        // With no parts yet, only the first slot is enabled, so the cockpit finds no snap and
        // Place hands it back unplaced.
        Assert.Equal(new[] { true, false, false, false, false }, ed.EnabledSlots());
        DesignSnap snap = ed.FindSnap("C1", 250, 180);

        Assert.False(snap.Snapped);
        Assert.Equal("C1", ed.Place("C1", snap, false));
        Assert.Empty(ed.Design.Parts);
        Put(ed, "B1");
        Assert.Equal(new[] { false, true, true, true, false }, ed.EnabledSlots());
    }

    [Fact]
    public void AWingBringsItsTwinAndTakesItsEnginesAlong()
    {
        var ed = Editor();
        Put(ed, "B1", "R4", "M1");
        int left = ed.Design.Parts.FindIndex(p => p.ShortName == "L4");

        Assert.True(left >= 0);
        // Removing the left wing asks for confirmation because its twin R4 carries the engine M1;
        // the removal then leaves only the body.
        Assert.True(ed.NeedsClearConfirm(left));    // the engine hangs on the other wing
        Assert.Equal("L4", ed.Remove(left));
        Assert.Equal(new[] { "B1" }, ed.Design.Parts.Select(p => p.ShortName));
    }
}
