using Xunit;
using UnityEngine;
using UnityPlayer;

namespace OpenAT.Tests.Unity;

[Collection("Unity")]
public class PlayerTests
{
    static readonly List<string> Log = new();

    sealed class Probe : MonoBehaviour
    {
        void Awake() => Log.Add("Awake");
        void Start() => Log.Add("Start");
        void Update() => Log.Add("Update");
        void LateUpdate() => Log.Add("LateUpdate");
        void OnGUI() => Log.Add("OnGUI");
        void OnAudioFilterRead(float[] data, int channels) => Log.Add($"Audio {data.Length / channels}x{channels}");
        void OnDestroy() => Log.Add("OnDestroy");
    }

    [DefaultExecutionOrder(-10)]
    sealed class Early : MonoBehaviour
    {
        void Update() => Log.Add("Early.Update");
    }

    [RuntimeInitializeOnLoadMethod]
    static void CreateProbes()
    {
        Log.Add("AfterSceneLoad");
        new GameObject("probe").AddComponent<Probe>();
        new GameObject("early").AddComponent<Early>();
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void First() => Log.Add("BeforeSceneLoad");

    [Fact]
    public void Player_boots_then_sends_the_frame_messages_in_order_until_quit()
    {
        Log.Clear();
        Player.Boot(typeof(PlayerTests).Assembly);
        Player.Step();
        Assert.Equal(new[] { "BeforeSceneLoad", "AfterSceneLoad", "Awake", "Start", "Early.Update", "Update", "LateUpdate", "OnGUI", "Audio 800x2" }, Log);
        Log.Clear();
        Application.Quit();
        Player.Run();
        Assert.Equal(new[] { "OnDestroy" }, Log);
    }
}
