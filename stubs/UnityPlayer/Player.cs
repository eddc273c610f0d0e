// Stand-in for the Unity player (the host program that runs the View's scripts), written from the callers in OpenAT.View.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityPlayer
{
    /// <summary>
    /// Loads OpenAT.View from the player's own folder, calls its [RuntimeInitializeOnLoadMethod]s and runs
    /// frames until Application.Quit. A frame is 1/60 s of game time and runs as fast as it can, so scripted
    /// runs are quick and repeat exactly. Unity's own player options -screen-width and -screen-height set the
    /// window size; every argument reaches the View through Environment.GetCommandLineArgs.
    /// </summary>
    public static class Player
    {
        public const float FrameTime = 1f / 60f;
        const string ViewAssembly = "OpenAT.View";
        static long _audioFrames;

        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-screen-width" && int.TryParse(args[i + 1], out int w)) Screen.width = w;
                if (args[i] == "-screen-height" && int.TryParse(args[i + 1], out int h)) Screen.height = h;
            }
            Assembly view = LoadView();
            if (view == null)
            {
                Console.Error.WriteLine($"UnityPlayer: {ViewAssembly}.dll is not next to the player in {AppContext.BaseDirectory}");
                return 1;
            }
            Boot(view);
            Run();
            return 0;
        }

        /// <summary>By name (as the player's project references it), else the file in the player's folder.</summary>
        static Assembly LoadView()
        {
            try { return Assembly.Load(ViewAssembly); }
            catch (FileNotFoundException) { }
            string file = Path.Combine(AppContext.BaseDirectory, ViewAssembly + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }

        /// <summary>A fresh start: clock at zero, a keyboard and a mouse (parked outside the window), then
        /// the assemblies' BeforeSceneLoad methods, then their AfterSceneLoad and plain ones.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            UnityEngine.Object.DestroyAll();
            foreach (InputDevice d in InputSystem.Devices.ToArray()) InputSystem.RemoveDevice(d);
            Application.QuitRequested = false;
            Time.frameCount = 0;
            Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            UnityEngine.Random.Rng = new System.Random(0);
            _audioFrames = 0;
            InputSystem.AddDevice<Keyboard>();
            InputSystem.AddDevice<Mouse>().position.Set(new Vector2(-1f, -1f));

            var methods = new List<(MethodInfo Method, RuntimeInitializeLoadType When)>();
            foreach (Assembly a in assemblies)
                foreach (Type t in Types(a))
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } r)
                            methods.Add((m, r.loadType));
            foreach (RuntimeInitializeLoadType when in new[] { RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
                foreach (var (m, w) in methods)
                    if (w == when)
                    {
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                    }
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Runs frames until Application.Quit, then quits.</summary>
        public static void Run()
        {
            while (!Application.QuitRequested) Step();
            Quit();
        }

        /// <summary>One frame: clock, input, sound positions, Start (first frame of a behaviour), Update in
        /// [DefaultExecutionOrder] order, LateUpdate, OnGUI, OnAudioFilterRead with this frame's samples,
        /// then the objects destroyed in the frame go.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime = (float)(Time.frameCount * (double)FrameTime);
            InputSystem.Update();
            AudioSource.AdvanceAll(FrameTime);

            foreach (MonoBehaviour b in Behaviours(started: false))
            {
                b.Started = true;
                Send(b, "Start");
            }
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (MonoBehaviour b in Behaviours(started: true))
                    Send(b, message);

            int rate = AudioSettings.outputSampleRate, channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
            long due = (long)(Time.frameCount * (double)FrameTime * rate);
            var buffer = new float[(due - _audioFrames) * channels];
            _audioFrames = due;
            foreach (MonoBehaviour b in Behaviours(started: true))
            {
                MethodInfo filter = Messages.Find(b.GetType(), "OnAudioFilterRead", typeof(float[]), typeof(int));
                if (filter == null) continue;
                Array.Clear(buffer);
                Messages.Invoke(b, filter, new object[] { buffer, channels });
            }

            UnityEngine.Object.DestroyPending();
        }

        /// <summary>Unity writes the prefs and destroys every object (each OnDestroy runs) on the way out.</summary>
        public static void Quit()
        {
            PlayerPrefs.Save();
            UnityEngine.Object.DestroyAll();
        }

        static List<MonoBehaviour> Behaviours(bool started) =>
            UnityEngine.Object.Live.OfType<MonoBehaviour>().Where(b => b.Started == started)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToList();

        static void Send(MonoBehaviour b, string message) => Messages.Invoke(b, Messages.Find(b.GetType(), message), null);
    }
}
