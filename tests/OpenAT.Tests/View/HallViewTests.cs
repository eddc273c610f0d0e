using System.Text.RegularExpressions;
using Xunit;

namespace OpenAT.Tests.View;

/// <summary>The airport hall through the player: a new game, the briefing skipped, then the
/// figure walked about by clicks, the status bar and the pad's fast travel.</summary>
public sealed class HallViewTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-data-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>A new game on the made-up install; Escape skips the start walk from the entrance
    /// and a right click the boss's morning talk, after which the figure stands at the boss's
    /// door (hallcam 2181 puts the camera on it).</summary>
    private (int Exit, string Output) Play(string script, params string[] flags) =>
        Repo.Play(_data, [.. new[] { "-openat-install", Repo.Install, "-openat-newgame", "1", "-openat-option", "SkipStartWalk" },
            .. flags, "-openat-auto", "wait 60; key esc; wait 60; rclick 320 200; wait 3; " + script + "; quit"]);

    private static void Order(string output, params string[] lines)
    {
        int at = 0;
        foreach (string line in lines)
        {
            at = output.IndexOf(line, at, StringComparison.Ordinal);
            Assert.True(at >= 0, "missing in order: " + line + "\n" + output);
        }
    }

    /// <summary>The camera's left edge less the figure's x plus half the screen, every 30 frames
    /// (-openat-camdebug) between two printed lines: 0 when the figure is in the middle.</summary>
    private static List<int> Offsets(string output, string from, string to)
    {
        int a = output.IndexOf(from, StringComparison.Ordinal), b = output.IndexOf(to, a, StringComparison.Ordinal);
        return Regex.Matches(output[a..b], @"camdebug f\d+ +\S+ view (-?\d+),-?\d+ me (\d+)")
            .Select(m => int.Parse(m.Groups[1].Value) + 320 - int.Parse(m.Groups[2].Value)).ToList();
    }

    [Fact]
    public void ANewGamesStartWalkReachesTheBriefing()
    {
        // Not skipped: the figures come in at the entrance and walk to the boss, whose room the
        // hall opens on arrival, well inside the walk's 60 s bound; the clock waits at 9:00 until
        // a right click ends the briefing, then the day runs.
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-newgame", "1",
            "-openat-auto", "wait 1500; log; rclick 320 200; wait 300; log; quit");
        Assert.Equal(0, exit);
        Order(output, "hall requests room 107", "screen AufsichtRoom", "OpenAT test: day 0  9:00", "rooms 107", "back in the hall");
        Assert.Matches(@"back in the hall[\s\S]*OpenAT test: day 0  9:0[1-9]", output);
    }

    [Fact]
    public void V5_TheFigureWalksThroughTheHallIntoRoomsAndFastTravelGetsThere()
    {
        // the bank's front, down the stairs; out again; the mouse at the right edge; the logo
        // in the status bar opens the statistics and closes them; the pad's fast travel to the
        // second entry (the telescope)
        var (exit, output) = Play("hallcam 2181; click 551 185; wait 1500; rclick 320 200; wait 30; move 635 200; wait 90; move 320 200; wait 5; "
            + "click 40 460; wait 30; click 40 460; wait 30; "
            + "pad 0 0 0 0 y; pad; wait 5; pad 0 0 0 0 right; pad; wait 5; pad 0 0 0 0 a; pad; wait 2000; log",
            "-openat-option", "GamepadSupport", "-openat-camdebug");
        Assert.Equal(0, exit);
        Order(output, "screen AufsichtRoom", "back in the hall", "hall requests room 100", "screen BankRoom", "back in the hall",
            "screen StatisticsRoom", "screen AirportScreen", "hotkey: walk to 118 (run): ok", "hall requests room 118",
            "screen RushmoreRoom", "OpenAT test: day 0", "rooms 118");
        Assert.DoesNotContain("Exception", output);

        // The hall scrolls after the figure on its way to the bank and ends up on it...
        var walk = Offsets(output, "back in the hall", "hall requests room 100");
        Assert.True(walk.Count > 40 && walk.Distinct().Count() > 20 && Math.Abs(walk[^1]) < 40, string.Join(",", walk));
        // ...and the mouse at the right edge scrolls it on past the figure standing at the bank.
        Assert.Contains(Offsets(output, "screen BankRoom", "screen StatisticsRoom"), o => o > 150);

        // A click on a rival walks over to him and starts a talk.
        (exit, output) = Play("hallcam 2181; click 357 100; wait 120");
        Assert.Equal(0, exit);
        Order(output, "back in the hall", "screen RivalCallScreen");

        // Holding the button on the bar's clock row runs the clock fast, but the pointer moved up
        // out of the bar puts it back to normal: ten seconds from 9:00 are minutes, not half an hour.
        (exit, output) = Play("down 150 450; move 150 200; up 150 200; wait 600; log");
        Assert.Equal(0, exit);
        Assert.Matches(@"OpenAT test: day 0  9:0[1-9]", output);
    }

    [Fact]
    public void APadButtonBoundToWalkOfficeTakesTheFigureToItsOffice()
    {
        // WALK OFFICE on the square button, which WALK PLANNER gave up; "stop" keeps the figure
        // from walking to its office by itself after the briefing.
        File.WriteAllText(Path.Combine(_data, "PlayerPrefs.json"), """{"Int":{"OpenAT.Pad.WalkOffice":3,"OpenAT.Pad.WalkPlanner":0}}""");
        var (exit, output) = Play("stop; wait 30; pad 0 0 0 0 x; pad; wait 1500", "-openat-option", "GamepadSupport");
        Assert.Equal(0, exit);
        Order(output, "back in the hall", "hotkey: walk to 10: ok", "hall requests room 10", "screen OfficeRoom");
    }

    [Fact]
    public void ClicksOffTheFloorAreIgnoredAndAClosedShopTurnsTheFigureBack()
    {
        // After the briefing the figure walks to its office; a click above the floors (right of
        // the boss's front) does not stop it. Then, out of the office, a click on the duty free's
        // front at 9:09: the figure walks there, finds it shut until ten and stays in the hall.
        var (exit, output) = Play("hallcam 2181; click 469 50; wait 900; rclick 320 200; wait 30; hallcam 3400; click 256 175; wait 1800; log",
            "-openat-debugflow");
        Assert.Equal(0, exit);
        Order(output, "back in the hall", "hall requests room 10", "screen OfficeRoom", "back in the hall",
            "room 0 direct 80", "room 0 direct 0", "OpenAT test: day 0  9:2");
        Assert.DoesNotContain("click ignored", output);
        Assert.DoesNotContain("hall requests room 80", output);
        Assert.Matches(@"OpenAT test: day 0 +\S+ money .* rooms \r?\n", output);
    }
}
