using System.Reflection;
using OpenAT.Formats.Midi;
using OpenAT.Tests.Formats;
using OpenAT.View;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace OpenAT.Tests.View;

/// <summary>The engine's state is global, so these run alone.</summary>
[CollectionDefinition("Unity", DisableParallelization = true)]
public sealed class UnityCollection { }

/// <summary>
/// The game in this process, as the player runs it, on a copy of the made-up install with music,
/// a sound bank and sounds written into it. The music's samples are read the way the engine reads
/// them, through MusicPlayer's OnAudioFilterRead.
/// </summary>
[Collection("Unity")]
public sealed class MusicTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("openat-music-").FullName;
    readonly string _oldData = Environment.GetEnvironmentVariable("OPENAT_DATA_DIR");
    readonly string _oldBank = Environment.GetEnvironmentVariable(SoundBank.EnvVar);
    readonly TextWriter _oldOut = Console.Out;

    string Install => Path.Combine(_dir, "install");

    public void Dispose()
    {
        UnityEngine.Object.DestroyAll();
        PlayerPrefs.Unload();
        Environment.SetEnvironmentVariable("OPENAT_DATA_DIR", _oldData);
        Environment.SetEnvironmentVariable(SoundBank.EnvVar, _oldBank);
        Console.SetOut(_oldOut);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Format 1. Track 0: 1 s per quarter, a sysex, at tick 96 half a second per quarter, end at
    /// tick 288 (2.0 s). Track 1: key 69 from 0 to tick 96, its note-off a running-status note-on
    /// at velocity 0.
    /// </summary>
    static readonly byte[] Title = Convert.FromHexString(
        "4D546864000000060001000200604D54726B0000001900FF51030F424000F0037E7FF760FF510307A1208140FF2F00"
        + "4D54726B0000000E00C0000090457F60450000FF2F00");

    void Write(string relative, byte[] data)
    {
        string path = Path.Combine(Install, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    /// <summary>A copy of stubs/install with the title music, boots the game and takes the install.</summary>
    GameApp Start(byte[] titleMusic)
    {
        foreach (string f in Directory.GetFiles(Repo.Install, "*", SearchOption.AllDirectories))
            Write(Path.GetRelativePath(Repo.Install, f), File.ReadAllBytes(f));
        Write("SOUND/title.mid", titleMusic);
        Write("SOUND/bank.sf2", FormatsJobTests.Sf2());
        Environment.SetEnvironmentVariable("OPENAT_DATA_DIR", Path.Combine(_dir, "data"));
        Environment.SetEnvironmentVariable(SoundBank.EnvVar, Path.Combine(Install, "SOUND", "bank.sf2"));
        PlayerPrefs.Unload();
        Player.Boot(typeof(GameApp).Assembly);
        Assert.True(GameApp.Instance.TryUseInstall(Install));
        Player.Step();                                  // the title screen starts its music
        return GameApp.Instance;
    }

    /// <summary>What the engine gets from the music for 0.1 s, as the root mean square.</summary>
    static double Rms(MusicPlayer music)
    {
        var buf = new float[2 * 4800];
        typeof(MusicPlayer).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(music, new object[] { buf, 2 });
        return Math.Sqrt(buf.Average(s => (double)s * s));
    }

    static void Frames(int n, Action each = null)
    {
        for (int i = 0; i < n; i++) { Player.Step(); each?.Invoke(); }
    }

    static byte[] Pcm(int samples)
    {
        var b = new byte[2 * samples];
        for (int i = 0; i < samples; i++) BitConverter.TryWriteBytes(b.AsSpan(2 * i), (short)(i % 50 < 25 ? 12000 : -12000));
        return b;
    }

    sealed class Stage : IDialogStage
    {
        public Stage(GameApp app) { App = app; Menus = new MenuHost(app, () => 0); }
        public int CanvasX => 0;
        public GameApp App { get; }
        public MenuHost Menus { get; }
        public SmackerPerson PartnerAnimation(int talker, DialogMedium medium) => null;
        public bool IsOwnOffice => false;
        public void OnDialogStopped(int talker) { }
    }

    [Fact]
    public void V20_TitleMusicPlaysAndLoops_EffectsAndVoicedLinePlay()
    {
        Write("SOUND/fx.raw", Pcm(2205));
        Write("VOICE/P1/hello.raw", Pcm(11025));            // half a second
        var app = Start(Title);
        var music = app.Music;

        Assert.Equal("SF2", music.Bank.Kind);
        Assert.True(music.IsPlaying);
        Assert.Equal("SOUND/title.mid", music.Current);
        Assert.Equal(2.0, music.DurationSeconds, 3);         // the tempo change halves the last two quarters
        Assert.True(Rms(music) > 0.01);                     // key 69 sounds
        Frames(60);
        Assert.InRange(music.PositionSeconds, 1.1, 1.15);
        Assert.True(Rms(music) < 1e-4);                      // note-off by running status
        Frames(60);
        Assert.True(music.IsPlaying);
        Assert.InRange(music.PositionSeconds, 0.2, 0.25);   // round again past 2.0 s
        Assert.True(Rms(music) > 0.01);

        var loop = app.Audio.PlayLoop("SOUND/fx.raw", 1f);
        Assert.Equal(0.1f, loop.clip.length, 3);
        Frames(12);
        Assert.True(loop.isPlaying);

        var dialog = new DialogSession(new Stage(app));
        dialog.SayText(1, "[[P1\\hello]]Hello");
        Assert.True(dialog.BubbleShown);
        Frames(20, () => dialog.Update(app.InputNow, Player.FrameTime));
        Assert.True(app.Audio.VoicePlaying);
        Assert.True(app.Audio.VoiceSample > 0);
        Assert.True(dialog.BubbleShown);
        Frames(20, () => dialog.Update(app.InputNow, Player.FrameTime));
        Assert.False(app.Audio.VoicePlaying);
        Assert.False(dialog.BubbleShown);                   // the line ended with its clip
    }

    [Fact]
    public void TheHallsAmbienceLoopsInTheHallAndIsTurnedDownInARoom()
    {
        foreach (string f in new[] { "Raunen", "jetfield", "jetout" }) Write($"SOUND/{f}.raw", Pcm(2205));
        var app = Start(Title);
        var log = new StringWriter();
        Console.SetOut(log);
        app.StartNewGame(new OpenAT.Sim.NewGameSettings());
        Frames(60);                                         // the figures walk in at the entrance
        var loops = (AudioSource[])typeof(GameAudio).GetField("_ambient", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.Audio);
        Assert.Contains("ambient loop SOUND/Raunen.raw", log.ToString());
        Assert.True(loops[GameAudio.AmbientPeople].isPlaying);

        // A plane on the field loops the field jets on their channel.
        app.Audio.SetAmbientLevel(GameAudio.AmbientJetField, 100);
        Assert.Contains("ambient loop SOUND/jetfield.raw", log.ToString());
        Assert.Equal("SOUND/jetfield.raw", loops[GameAudio.AmbientJetField].clip.name);

        // A room (the boss's, where the figure walks first) turns the murmur down to its share
        // and silences the jets.
        app.Rooms.Enter(RoomIds.Aufsicht);
        Frames(2);
        Assert.Equal(RoomAmbience.For(RoomIds.Aufsicht), app.Audio.GlobalAmbientVolume);
        Assert.True(loops[GameAudio.AmbientPeople].isPlaying);
        Assert.DoesNotContain(loops.Skip(1), s => s != null && s.isPlaying);
    }

    [Fact]
    public void MusicThatIsNotMidiOrMissingStaysSilent()
    {
        var app = Start(System.Text.Encoding.ASCII.GetBytes("RIFF this is no MIDI file"));
        var music = app.Music;
        Assert.False(music.IsPlaying);
        Assert.Null(music.Current);

        music.Play("SOUND/missing.mid", true);

        Assert.False(music.IsPlaying);
        Assert.Equal(0, Rms(music));
    }
}
