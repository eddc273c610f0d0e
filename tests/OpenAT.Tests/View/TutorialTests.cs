using Xunit;

namespace OpenAT.Tests.View;

/// <summary>
/// The tutorial on screen (V22), played through the player: the "tutorial" script command logs
/// its step after each thing the player does.
/// </summary>
public sealed class TutorialTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-tutorial-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    // The walk to the boss is over after the first wait; his briefing has no skip in the
    // tutorial: each of his lines goes on with a click.
    private static readonly string Briefing = string.Concat(Enumerable.Repeat("click 300 300; wait 70; ", 6)) + "wait 1500; tutorial; ";

    // The office's globe; in the planner the book's planes tab, the first plane, and the first
    // order dragged onto its week at 11 o'clock; the book folded, out to the office.
    private const string Planner = "click 330 200; wait 30; tutorial; click 140 375; wait 20; click 150 185; wait 20; "
        + "down 380 185; wait 5; up 230 198; wait 20; tutorial; rclick 320 200; wait 20; click 600 200; wait 20; ";

    private static void Order(string output, params string[] lines)
    {
        int at = 0;
        foreach (string line in lines)
        {
            at = output.IndexOf(line, at, StringComparison.Ordinal);
            Assert.True(at >= 0, "missing in order: " + line + "\n" + output);
        }
    }

    private static string Step(bool active, int step) => $"OpenAT test: tutorial active {active} step {step} ";

    // S15, V22: the tutorial mission from the main menu, followed to its end: the briefing, the
    // office, the planner's lessons, then the hall, where the first passenger of the planned
    // flight checks in and the plane leaves its gate.
    [Fact]
    public void FollowedToItsEnd()
    {
        File.WriteAllText(Path.Combine(_data, "PlayerPrefs.json"),
            """{"String":{"OpenAT.NewGame.Abbrev0":"AA","OpenAT.NewGame.Abbrev1":"BB","OpenAT.NewGame.Abbrev2":"CC","OpenAT.NewGame.Abbrev3":"DD"}}""");
        string hall = string.Concat(Enumerable.Repeat("wait 1000; tutorial; ", 30));
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-auto",
            "wait 200; click 216 140; wait 30; click 216 118; wait 30; click 424 404; wait 30; click 424 404; wait 2500; tutorial; "
            + Briefing + Planner + "click 600 200; wait 100; tutorial; " + hall + "quit");

        Assert.Equal(0, exit);
        Order(output, "screen NewGameScreen", Step(true, 1240), "screen AirportScreen", Step(true, 1401),
            "screen GlobeRoom", Step(true, 1502), Step(true, 1507), "screen AirportScreen", Step(true, 1600),
            Step(true, 1603), Step(true, 1605), Step(false, 2002));
    }

    // Space cancels the tutorial; until then the office's door is held back for the globe.
    [Fact]
    public void CancelledInTheOffice()
    {
        var (exit, output) = Repo.Play(_data, "-openat-newgame", "0", "-openat-install", Repo.Install, "-openat-auto",
            "wait 2500; " + Briefing + "click 600 200; wait 20; tutorial; key space; wait 5; tutorial; click 600 200; wait 100; tutorial; quit");

        Assert.Equal(0, exit);
        int held = output.IndexOf(Step(true, 1401), StringComparison.Ordinal);
        int cancelled = output.IndexOf(Step(false, 1401), StringComparison.Ordinal);
        Assert.True(held >= 0 && cancelled > held, output);
        Assert.DoesNotContain("screen AirportScreen", output[held..cancelled]);
        Assert.Contains("screen AirportScreen", output[cancelled..]);
    }
}
