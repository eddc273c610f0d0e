using Xunit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityPlayer;

namespace OpenAT.Tests.Unity;

/// <summary>The engine's state is global, so these run alone.</summary>
[CollectionDefinition("Unity", DisableParallelization = true)]
public sealed class UnityCollection { }

[Collection("Unity")]
public class StandInTests
{
    [Theory]
    [InlineData(10, 20, true)]
    [InlineData(14, 24, true)]
    [InlineData(15, 20, false)]   // xMax is outside
    [InlineData(10, 25, false)]   // yMax is outside
    [InlineData(9, 22, false)]
    public void RectInt_hit_test_takes_min_edges_and_leaves_max_edges(int x, int y, bool inside) =>
        Assert.Equal(inside, new RectInt(10, 20, 5, 5).Contains(new Vector2Int(x, y)));

    [Theory]
    [InlineData(2.5f, 2)]
    [InlineData(3.5f, 4)]
    [InlineData(-2.5f, -2)]
    [InlineData(0.5f, 0)]
    public void Mathf_rounds_halves_to_even(float f, int expected)
    {
        Assert.Equal(expected, Mathf.RoundToInt(f));
        Assert.Equal(expected, Mathf.Round(f));
        Assert.Equal(1f, Mathf.Sign(0f));
    }

    [Fact]
    public void Key_press_is_an_edge_for_one_frame_only()
    {
        Player.Boot();
        Keyboard kb = Keyboard.current;
        kb.Queue(() => kb[Key.A].Set(true));
        Assert.False(kb[Key.A].isPressed);          // queued input arrives with the next frame
        Player.Step();
        Assert.True(kb[Key.A].wasPressedThisFrame && kb.anyKey.wasPressedThisFrame);
        Player.Step();
        Assert.True(kb[Key.A].isPressed);
        Assert.False(kb[Key.A].wasPressedThisFrame);
        kb.Queue(() => kb[Key.A].Set(false));
        Player.Step();
        Assert.True(kb[Key.A].wasReleasedThisFrame);
    }

    [Fact]
    public void Queued_gamepad_state_is_what_the_current_pad_reports_next_frame()
    {
        Player.Boot();
        Gamepad pad = InputSystem.AddDevice<Gamepad>();
        InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = new Vector2(1f, 0f) }.WithButton(GamepadButton.South, true));
        Assert.False(Gamepad.current.buttonSouth.isPressed);
        Player.Step();
        Assert.True(Gamepad.current.buttonSouth.wasPressedThisFrame);
        Assert.Equal(1f, Gamepad.current.leftStick.ReadValue().x);
        Assert.False(Gamepad.current.buttonEast.isPressed);
    }

    [Fact]
    public void PlayerPrefs_set_before_quit_are_there_at_the_next_start()
    {
        string dir = Directory.CreateTempSubdirectory("openat-prefs").FullName;
        string old = Environment.GetEnvironmentVariable("OPENAT_DATA_DIR");
        Environment.SetEnvironmentVariable("OPENAT_DATA_DIR", dir);
        try
        {
            PlayerPrefs.Unload();
            Player.Boot();
            PlayerPrefs.SetInt("OpenAT.Fade", 0);
            PlayerPrefs.SetString("OpenAT.Mods.Disabled", "a;b");
            Application.Quit();
            Player.Run();                           // the player writes the prefs on the way out
            PlayerPrefs.Unload();
            Assert.Equal(0, PlayerPrefs.GetInt("OpenAT.Fade", 1));
            Assert.Equal("a;b", PlayerPrefs.GetString("OpenAT.Mods.Disabled", ""));
            Assert.Equal(1f, PlayerPrefs.GetFloat("OpenAT.Fade", 1f));   // a key keeps its one type
        }
        finally
        {
            PlayerPrefs.Unload();
            Environment.SetEnvironmentVariable("OPENAT_DATA_DIR", old);
            Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void Voiced_line_plays_for_its_length(bool loop, bool playingAfterEnd)
    {
        Player.Boot();
        AudioSource src = new GameObject("voice").AddComponent<AudioSource>();
        AudioClip clip = AudioClip.Create("voice", 11025, 1, 22050, false);   // half a second
        src.clip = clip;
        src.loop = loop;
        src.Play();
        for (int i = 0; i < 29; i++) Player.Step();
        Assert.True(src.isPlaying);
        Assert.InRange(src.timeSamples, 10600, 10700);
        Player.Step();                              // 30 frames = 0.5 s
        Assert.Equal(playingAfterEnd, src.isPlaying);
        Assert.Equal(0.5f, clip.length);
    }
}
