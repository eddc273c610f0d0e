/*
 * Each test runs the player through Repo.Play on a fresh temporary data folder, driving it with an
 * -openat-auto script of waits, clicks and typing that ends in quit. It then checks the exit code
 * and the log lines the run printed, in order where that matters. Runs that share one test's _data
 * see what earlier runs stored there, which the second half of several tests depends on.
 */
using Xunit;

namespace OpenAT.Tests.View;

public sealed class StartTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-data-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>The install prompt's text field and button, at the default 640x480 window.</summary>
    private static string Answer(string folder) => "click 100 90; type " + folder + "; click 100 110; wait 5";

    /// <summary>
    /// Each search starts where the previous line was found, so the lines must appear in the given
    /// order. Because it starts at the match itself and not after it, two equal lines in a row can
    /// both be met by one occurrence.
    /// </summary>
    private static void Order(string output, params string[] lines)
    {
        int at = 0;
        foreach (string line in lines)
        {
            at = output.IndexOf(line, at, StringComparison.Ordinal);
            Assert.True(at >= 0, "missing in order: " + line + "\n" + output);
        }
    }

    [Fact]
    public void V1_StartsWithTheTitleThenTheMainMenu()
    {
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-auto", "wait 200; quit");
        Assert.Equal(0, exit);
        Order(output, "using the install", "screen TitleScreen", "screen MainMenuScreen");
    }

    [Fact]
    public void V2_NewGameFromTheMenuArrivesInTheHall()
    {
        // A new user: no names from a former run, the players page shows the install's texts.
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-auto",
            "wait 200; click 160 118; wait 30; click 400 404; wait 120; log; quit");
        Assert.Equal(0, exit);
        Order(output, "screen MainMenuScreen", "screen NewGameScreen", "screen AirportScreen", "OpenAT test: day 0");
        // Index p pairs player p with the airline name the install gives it, e.g. p1 with "Brandt
        // Jet".
        string[] airlines = ["Lindner Air", "Brandt Jet", "Kovacs Express", "Sethi Skyways"];
        for (int p = 0; p < 4; p++) Assert.Contains($"OpenAT test: p{p} {airlines[p]} money", output);
    }

    [Fact]
    public void V18_ScenarioNewGameAndLoadFlags()
    {
        string scenario = Path.Combine(_data, "s.json");
        File.WriteAllText(scenario, """{ "money": 7777777, "time": "10:30", "room": "bank" }""");
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-scenario", scenario, "-openat-nopacing",
            "-openat-auto", "wait 30; log; shot " + Path.Combine(_data, "b.png") + "; quit");
        Assert.Equal(0, exit);
        Order(output, "scenario: applied, day 0 10:30, money 7777777", "screen BankRoom", "OpenAT test: day 0 10:30 money 7777777");
        Assert.True(File.Exists(Path.Combine(_data, "b.png")), output);

        (exit, output) = Repo.Play(_data, "-openat-newgame", "0", "-openat-debug-autoplan", "-openat-auto", "wait 30; planes; quit");
        Assert.Equal(0, exit);
        Order(output, "auto-planning flights for the human airlines", "screen AirportScreen", "OpenAT test: p0 plane");
        Assert.DoesNotContain("Exception", output);

        // No save in slot 3: the load is refused and the title stays.
        (exit, output) = Repo.Play(_data, "-openat-load", "3", "-openat-auto", "wait 30; quit");
        Assert.Equal(0, exit);
        Assert.Contains("-openat-load 3 failed", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void NoInstallKnown_ThePromptTakesTheFolderAndRemembersIt()
    {
        // Having the gli and room subfolders is not enough to make this empty folder count as an
        // install.
        string notInstall = Directory.CreateDirectory(Path.Combine(_data, "empty")).FullName;
        Directory.CreateDirectory(Path.Combine(notInstall, "gli"));
        Directory.CreateDirectory(Path.Combine(notInstall, "room"));
        var (exit, output) = Repo.Play(_data, "-openat-auto", "wait 5; " + Answer(notInstall) + "; " + Answer(Repo.Install) + "; wait 200; quit");
        Assert.Equal(0, exit);
        Order(output, "screen InstallPromptScreen", "using the install", "screen TitleScreen", "screen MainMenuScreen");
        // The rejected folder must never be reported as the one in use; only the second answer is
        // accepted.
        Assert.DoesNotContain("using the install in " + notInstall, output);

        (exit, output) = Repo.Play(_data, "-openat-auto", "wait 5; quit");
        Assert.Equal(0, exit);
        Assert.Contains("using the install in " + Path.GetFullPath(Repo.Install), output);
        Assert.DoesNotContain("InstallPromptScreen", output);
    }

    [Fact]
    public void AFolderThatIsNotAnInstall_LeavesThePromptUp()
    {
        var (exit, output) = Repo.Play(_data, "-openat-install", _data, "-openat-auto", "wait 5; " + Answer(_data) + "; quit");
        Assert.Equal(0, exit);
        Assert.Contains("screen InstallPromptScreen", output);
        Assert.DoesNotContain("using the install", output);
        // The prefs file is still written when the folder is refused, or this read would throw; it
        // just holds no install entry.
        Assert.DoesNotContain("OpenAT.Install", File.ReadAllText(Path.Combine(_data, "PlayerPrefs.json")));
    }
}
