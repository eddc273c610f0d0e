using OpenAT.Sim.Save;
using Xunit;

namespace OpenAT.Tests.View;

/// <summary>Save slots, mission progress and highscores, through the player.</summary>
public sealed class SlotsTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-slots-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    private string Scenario(string json)
    {
        string file = Path.Combine(_data, "scenario.json");
        File.WriteAllText(file, json);
        return file;
    }

    private string Slot(int n) => Path.Combine(_data, "Saves", "Slot" + n.ToString("00") + ".sav");

    // V3: Escape, the save page, slot 5, a title with a '~' the board can't show, Enter; then a
    // new start from that slot goes on with the day.
    [Fact]
    public void SavesOnTheOptionsBoardAndGoesOnFromTheSlot()
    {
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install,
            "-openat-scenario", Scenario("{\"advanceDays\": 1, \"skipBriefing\": true}"),
            "-openat-auto", "wait 300; key esc; wait 30; click 140 228; wait 30; click 160 206; wait 10; type ab~c; key enter; wait 10; quit");
        Assert.Equal(0, exit);
        SaveInfo info;
        using (var f = File.OpenRead(Slot(4))) info = SaveGame.ReadInfo(f);
        Assert.Equal("ABC", info.Name);
        Assert.Equal(1, info.Date);

        (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-load", "4",
            "-openat-auto", "wait 600; log; quit");
        Assert.Equal(0, exit);
        Assert.Contains("loaded slot 4 (day 1", output);
        Assert.DoesNotContain("Exception", output);
        Assert.Matches(@"test: day 1  9:0[4-9]|test: day 1  9:[1-5]\d", output);
    }

    // S12, V4: mission 41 needs 15 million; the next morning's review unlocks 42 for the
    // new-game screen, and the game's value stands in the highscores.
    [Fact]
    public void AWonMissionUnlocksTheNextAndItsScoreStaysInTheHighscores()
    {
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install,
            "-openat-scenario", Scenario("{\"mission\": 41, \"advanceDays\": 1, \"money\": 20000000, \"skipBriefing\": true}"),
            "-openat-evening", "-openat-auto", "wait 900; quit");
        Assert.Equal(0, exit);
        Assert.Contains("\"OpenAT.Campaign.Atfs\": 42", File.ReadAllText(Path.Combine(_data, "PlayerPrefs.json")));
        Assert.Matches(@"^Anna Lindner;\d+;[1-9]\d*\n", File.ReadAllText(Path.Combine(_data, "Highscores.txt")));
    }

    [Fact]
    public void ADamagedSaveDoesNotLoad()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Slot(2))!);
        File.WriteAllBytes(Slot(2), "OATS\u0001\u0003\0\0\0xyz"u8.ToArray());
        var (_, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-load", "2", "-openat-auto", "wait 30; quit");
        Assert.Contains("loading slot 2 failed", output);
        Assert.Contains("-openat-load 2 failed", output);
    }
}
