using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenAT.Sim.Core;
using OpenAT.Sim.Modding;
using OpenAT.View.Rooms.Framework;
using Xunit;

namespace OpenAT.Tests.View;

/// <summary>
/// The screens around the game, run in the player: options (V3), credits, intro and mods screen
/// (V4), the virtual pad and its recorder (V19) and mods in the view (V21).
/// </summary>
public sealed class ScreensTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-data-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    // The board's rows and columns (KlackerMenuScreen: 16 px columns from x 128, 22 px rows from y 63).
    private static string At(int row, int col = 5) => $"click {128 + 16 * col + 8} {63 + 22 * row + 11}";

    private static string Script(params string[] steps) => string.Join("; wait 20; ", steps);

    private JsonElement Prefs(string kind) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(_data, "PlayerPrefs.json"))).RootElement.GetProperty(kind);

    // V3: in the game, Esc opens the options; graphics, sound, other, extras and the pad buttons
    // write their PlayerPrefs, and leaving the game ends on the main menu, whose quit item ends the run.
    [Fact]
    public void V3_OptionsPagesAndLeaveGame()
    {
        string script = "wait 60; key esc; wait 20; " + Script(
            At(2), At(2), At(12),                        // graphics: planes on the apron off, back
            At(3), At(11, 18), At(15),                   // sound: voices slider at 3 of 7, back
            At(4), At(2), At(11),                        // other: assistant off, extras
            At(6), At(9), At(2),                         // extras: skip start walk off, pad buttons, listen for CLICK
            "pad 0 0 0 0 b", "pad", At(15, 17),          // the pad's circle becomes CLICK; back
            At(11), At(13), At(9), At(4),                // back to other, to start; leave the game: yes
            At(14, 2));                                  // the main menu's quit item
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-scenario", Scenario("10:00"), "-openat-auto", script);

        Assert.Equal(0, exit);
        Assert.Equal(new[] { "AirportScreen", "OptionsScreen", "MainMenuScreen" }, Screens(output));
        Assert.Contains("global ambient volume 0", output);     // muted while the board is open
        var ints = Prefs("Int");
        Assert.Equal(0, ints.GetProperty("OpenAT.Opt.PlanesOnApron").GetInt32());
        Assert.Equal(0, ints.GetProperty("OpenAT.Opt.Assistant").GetInt32());
        Assert.Equal(0, ints.GetProperty("OpenAT.Extra.SkipStartWalk").GetInt32());
        Assert.Equal(2, ints.GetProperty("OpenAT.Pad.Click").GetInt32());   // East
        Assert.Equal(1, ints.GetProperty("OpenAT.Pad.Back").GetInt32());    // South, given up by CLICK
        Assert.Equal(3 / 7f, Prefs("Float").GetProperty("OpenAT.VoiceVolume").GetSingle(), 4);
    }

    // V4: from the main menu the credits (a click ends them), the intro video (one frame, then it
    // ends by itself) and, through options and other, the mods screen; back each time.
    [Fact]
    public void V4_CreditsIntroAndModsScreen()
    {
        string install = CopyInstall(OpenAT.Tests.Formats.FormatsJobTests.Smk());
        string script = "wait 160; " + Script(At(11), "click 320 200", At(10), "wait 60", At(8), At(4), At(10), At(15), At(13), At(6), At(14, 2));
        var (exit, output) = Repo.Play(_data, "-openat-install", install, "-openat-auto", script);

        Assert.Equal(0, exit);
        Assert.Equal(new[] { "TitleScreen", "MainMenuScreen", "CreditsScreen", "MainMenuScreen", "VideoScreen", "MainMenuScreen",
            "OptionsScreen", "ModsScreen", "OptionsScreen", "MainMenuScreen" }, Screens(output));
    }

    // V19: the virtual pad answers on 127.0.0.1, records the game to an mp4 with its sound, and
    // drives the main menu: home, the previous target (quit) and a click end the run.
    [Fact]
    public void V19_VirtualPadRecordsAndQuits()
    {
        string video = Path.Combine(_data, "rec", "menu.mp4");
        var run = StartWithPad(out var pad);

        pad.Until("state", r => r.Contains("screen=MainMenuScreen"));
        Assert.Equal(9, pad.Ask("targets")!.Split(';').Length);         // the main menu's items
        Assert.StartsWith("ok recording " + video + " 640x480 @30", pad.Ask("record start " + video + " 30"));
        Assert.Equal("shot", pad.Ask("shot " + Path.Combine(_data, "menu.png")));
        Thread.Sleep(100);
        Assert.StartsWith("ok stopping", pad.Ask("record stop"));
        pad.Until("record status", r => r.StartsWith("done"));
        Quit(pad);

        var (exit, output) = run.Result;
        Assert.Equal(0, exit);
        Assert.Contains("listening on 127.0.0.1:" + pad.Port, output);
        Assert.True(new FileInfo(video).Length > 0);
        Assert.True(File.Exists(Path.ChangeExtension(video, ".wav")));
        Assert.True(File.Exists(Path.Combine(_data, "menu.png")));
    }

    // V21: a data mod (more start money) and a code mod (room 250 and hourly news) from -openat-mods;
    // the news comes as an advisor message; the mods screen switches the data mod off for the next start.
    [Fact]
    public void V21_ModsInTheView()
    {
        string mods = Path.Combine(_data, "mods");
        Mod(mods, "rich", "{ \"id\": \"test.rich\" }", ("data/money.json", "{ \"tunables\": { \"finance.startMoneyPercent\": 200 } }"));
        string code = Mod(mods, "code", "{ \"id\": \"test.code\", \"assemblies\": [ \"OpenAT.Tests.dll\" ] }");
        // The test assembly is the mod; the xunit assemblies it names go along for its other types.
        foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            if (Path.GetFileName(dll) == "OpenAT.Tests.dll" || Path.GetFileName(dll).StartsWith("xunit"))
                File.Copy(dll, Path.Combine(code, Path.GetFileName(dll)));

        string script = "wait 20; tutorial; wait 100; tutorial; room 250; wait 10; log; key esc; wait 20; " + Script(At(4), At(10), At(3), "quit");
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-mods", mods, "-openat-scenario", Scenario("09:59"), "-openat-auto", script);

        Assert.Equal(0, exit);
        Assert.Contains("OpenAT mods: test.code: room 250 (ModTestRoom)", output);
        Assert.Contains("mod test room: entered 250", output);
        Assert.Contains("money 3000000", output);
        string news = "OpenAT mods: news ModNewsEvent(p-1, MOD TEST NEWS 10:00)";
        Assert.Matches(@"silent True  9:59[\s\S]*" + Regex.Escape(news) + @"[\s\S]*silent False 10:00", output);
        Assert.Equal("test.rich", Prefs("String").GetProperty("OpenAT.Mods.Disabled").GetString());

        (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-mods", mods, "-openat-auto", "log; quit");
        Assert.Contains("OpenAT mods: test.rich: disabled", output);
        Assert.Contains("money 1500000", output);
    }

    // An unknown -openat-option, a mod whose mod.json is no JSON and an intro that is no video are
    // each reported; the good mod still loads, and the menu stays without showing the video.
    [Fact]
    public void BadOptionModAndVideoAreReportedAndSkipped()
    {
        string mods = Path.Combine(_data, "mods");
        Mod(mods, "bad", "{ \"id\": \"test.bad\", }");
        Mod(mods, "rich", "{ \"id\": \"test.rich\" }", ("data/money.json", "{ \"tunables\": { \"finance.startMoneyPercent\": 200 } }"));
        string install = CopyInstall(Encoding.ASCII.GetBytes("no video"));
        var (exit, output) = Repo.Play(_data, "-openat-install", install, "-openat-mods", mods, "-openat-option", "NoSuchOption",
            "-openat-auto", "wait 160; log; " + Script(At(10), At(14, 2)));

        Assert.Equal(0, exit);
        Assert.Contains("OpenAT: unknown option NoSuchOption", output);
        Assert.Contains("OpenAT mods: bad: FAILED, skipped: mod.json: JSON:", output);
        Assert.Contains("money 3000000", output);
        Assert.Contains("OpenAT: intro/intro.smk: ", output);
        Assert.DoesNotContain("VideoScreen", output);
    }

    // The pad answers a command it does not know, a button it does not have and a missing value
    // with an error line, and goes on working.
    [Fact]
    public void PadAnswersBadCommandsWithErrors()
    {
        var run = StartWithPad(out var pad);

        Assert.Equal("error unknown command: jump", pad.Ask("jump"));
        Assert.Equal("error tap nosuch: unknown button nosuch", pad.Ask("tap nosuch"));
        Assert.StartsWith("error ls 0.5: ", pad.Ask("ls 0.5"));
        Assert.Equal("error record start <file> [fps]", pad.Ask("record start"));
        Assert.Equal("error not recording", pad.Ask("record stop"));
        Quit(pad);
        Assert.Equal(0, run.Result.Exit);
    }

    // ------------------------------------------------------------------ helpers

    private static readonly Regex ScreenLine = new(@"^OpenAT: screen (\w+)", RegexOptions.Multiline);

    /// <summary>The screens the run showed, in order.</summary>
    private static string[] Screens(string output) => ScreenLine.Matches(output).Select(m => m.Groups[1].Value).ToArray();

    private string Scenario(string time)
    {
        string file = Path.Combine(_data, "hall.json");
        File.WriteAllText(file, "{ \"skipBriefing\": true, \"time\": \"" + time + "\" }");
        return file;
    }

    /// <summary>The made-up install copied, with this as its intro video.</summary>
    private string CopyInstall(byte[] intro)
    {
        string to = Path.Combine(_data, "install");
        foreach (string f in Directory.GetFiles(Repo.Install, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(Repo.Install, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target);
        }
        Directory.CreateDirectory(Path.Combine(to, "intro"));
        File.WriteAllBytes(Path.Combine(to, "intro", "intro.smk"), intro);
        return to;
    }

    private static string Mod(string root, string folder, string manifest, params (string File, string Text)[] files)
    {
        string dir = Path.Combine(root, folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "mod.json"), manifest);
        foreach (var (file, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), text);
        }
        return dir;
    }

    /// <summary>Starts the player with the virtual pad on a free port; the pad answers once it is up.</summary>
    private Task<(int Exit, string Output)> StartWithPad(out PadClient pad)
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var run = Task.Run(() => Repo.Play(_data, "-openat-install", Repo.Install, "-openat-virtualpad=" + port));
        pad = new PadClient(port);
        pad.Until("ping", r => r == "pong");
        return run;
    }

    /// <summary>Home, back to the last target (the main menu's quit item), click.</summary>
    private static void Quit(PadClient pad)
    {
        pad.Until("state", r => r.Contains("screen=MainMenuScreen"));
        pad.Press("touchpad");
        pad.Press("l1");
        pad.Send("down cross");                 // the game is gone in the frame that sees the click
    }

    /// <summary>Commands to the virtual pad over UDP; a reply comes at the game's next frame.</summary>
    private sealed class PadClient
    {
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly int Port;

        public PadClient(int port) { Port = port; _udp.Client.ReceiveTimeout = 2000; }

        public void Send(string command) { byte[] b = Encoding.UTF8.GetBytes(command); _udp.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, Port)); }

        public string? Ask(string command)
        {
            Send(command);
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { return Encoding.UTF8.GetString(_udp.Receive(ref from)); }
            catch (SocketException) { return null; }
        }

        /// <summary>Asks again until the reply fits, for at most 20 s.</summary>
        public string Until(string command, Func<string, bool> fits)
        {
            for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end;)
                if (Ask(command) is { } r && fits(r)) return r;
                else Thread.Sleep(20);
            throw new TimeoutException("pad: no fitting reply to " + command);
        }

        /// <summary>Down until the game sees it pressed, then up until it sees it released.</summary>
        public void Press(string button)
        {
            Send("down " + button);
            Until("state", r => Pressed(r).Contains(button));
            Until("up " + button + "; state", r => !Pressed(r).Contains(button));
        }

        private static string[] Pressed(string state) =>
            Regex.Match(state, @"pressed=(\S*)").Groups[1].Value.Split(',');
    }
}

// A code mod for V21, loaded by the player from a copy of this assembly: a room of its own and
// news every hour of the game.

[Room(250)]
public sealed class ModTestRoom : RoomScreen
{
    protected override string? Library => null;
    protected override string? Background => null;
    protected override void OnRoomEnter() => UnityEngine.Debug.Log("mod test room: entered " + RoomId);
}

public sealed class ModTestNews : IOpenATMod
{
    public void OnLoad(ModContext ctx) => ctx.Reg.WorldHooks.Add(w => w.Systems.Add(new NewsSystem()));

    private sealed class NewsSystem : SimSystem
    {
        public override string Name => "mod test news";
        public override int Order => 1000;
        public override void OnHour(OpenAT.Sim.World w) => w.Events.Publish(new ModNewsEvent(-1, "MOD TEST NEWS " + w.Clock.ClockText.Trim()));
    }
}
