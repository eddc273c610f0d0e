using System.Text;
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Data;
using OpenAT.Sim.Save;
using Xunit;

namespace OpenAT.Tests.Sim;

public sealed class SaveTests
{
    private static GameData MadeUp() => GameData.Load(new GameInstall(Repo.Install));

    private static byte[] Bytes(World w, string name)
    {
        var ms = new MemoryStream();
        SaveGame.Write(w, ms, name);
        return ms.ToArray();
    }

    // S13: a game played for two days, autosaved at five, written, read back and played on.
    [Fact]
    public void PlayedGameReadsBackAsTheSameWorld()
    {
        var data = MadeUp();
        var run = HeadlessRunner.NewGame(data, 0, 7, new[] { Owner.Human, Owner.Computer, Owner.Computer, Owner.Computer });
        var w = run.World;
        var autosaves = new List<(AutosaveReason, SaveInfo)>();
        w.Events.Subscribe<AutosaveRequested>(e => autosaves.Add((e.Reason, SaveGame.ReadInfo(new MemoryStream(Bytes(w, "auto"))))));
        run.RunDay();
        run.RunDay();
        Assert.Equal(new[] { (AutosaveReason.FiveOClock, 0), (AutosaveReason.FiveOClock, 1) },
            autosaves.Select(a => (a.Item1, a.Item2.Date)));

        var file = Bytes(w, "two days");
        var info = SaveGame.ReadInfo(new MemoryStream(file));
        Assert.Equal(("two days", 2, w.Local.Airline, w.Local.Money), (info.Name, info.Date, info.Airline, info.Money));
        var back = SaveGame.Read(new MemoryStream(file), data);
        Assert.Equal(1, back.RestoreCount);
        back.RestoreCount = 0;
        Assert.Equal(StateDump.Of(w, false), StateDump.Of(back, false));

        // Read back, it plays on exactly as the world it came from.
        new HeadlessRunner(back).RunDay();
        run.RunDay();
        Assert.Equal(StateDump.Of(w, false), StateDump.Of(back, false));

        // A trial's sandbox is such a copy and shares nothing with the live world.
        var copy = OfferTrial.Isolate(w);
        Assert.NotSame(w.Local, copy.Local);
        copy.RestoreCount = w.RestoreCount;
        Assert.Equal(StateDump.Of(w, false), StateDump.Of(copy, false));
    }

    [Fact]
    public void DamagedOrForeignStreamsAndUnsavableTypesFailWithSaveException()
    {
        var data = MadeUp();
        var w = new World(data);
        var file = Bytes(w, "x");
        // truncated in the header, then in the world
        Assert.Throws<SaveException>(() => SaveGame.Read(new MemoryStream(file, 0, 7), data));
        Assert.Contains("truncated", Assert.Throws<SaveException>(() => SaveGame.Read(new MemoryStream(file, 0, file.Length / 2), data)).Message);
        // another kind of file
        Assert.Equal("not a save file", Assert.Throws<SaveException>(() => SaveGame.Read(new MemoryStream(Encoding.ASCII.GetBytes("PK\u0003\u0004 not a save")), data)).Message);
        // a value of a type that is not saved names the field it sits in
        w.Extensions["bad"] = new StringBuilder();
        Assert.StartsWith("Extensions.[bad]. type System.Text.StringBuilder cannot be saved", Assert.Throws<SaveException>(() => Bytes(w, "x")).Message);
    }
}
