using System.Diagnostics;
using System.Runtime.CompilerServices;

// The engine stand-in, the hall module and the mods are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OpenAT.Tests;

/// <summary>Where the repository and its made-up install are, and a run of the game through the player.</summary>
public static class Repo
{
    public static string Root { get; } = Find();

    public static string Install => Path.Combine(Root, "stubs", "install");

    private static string Find([CallerFilePath] string source = "")
    {
        foreach (string from in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "OpenAT.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("OpenAT.sln not found");
    }

    private static readonly Lazy<OpenAT.Sim.Data.GameData> Data =
        new(() => OpenAT.Sim.Data.GameData.Load(new OpenAT.Formats.GameInstall(Install)));

    /// <summary>The world that the player saved to a slot under dataDir.</summary>
    public static OpenAT.Sim.World ReadSlot(string dataDir, int slot)
    {
        using var f = File.OpenRead(Path.Combine(dataDir, "Saves", $"Slot{slot:00}.sav"));
        return OpenAT.Sim.Save.SaveGame.Read(f, Data.Value);
    }

    /// <summary>
    /// Runs the player (stubs/UnityPlayer, copied next to the tests) as its own process with the
    /// given arguments; its PlayerPrefs and saves go to dataDir. Returns the exit code and all it printed.
    /// </summary>
    public static (int Exit, string Output) Play(string dataDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["OPENAT_DATA_DIR"] = dataDir;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("player did not quit:\n" + output); }
        return (p.ExitCode, output + err.Result);
    }
}
