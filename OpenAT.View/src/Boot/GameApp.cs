using System;
using System.Globalization;
using System.IO;
using System.Text;
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.View.Modding;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Planner;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;

namespace OpenAT.View.Boot
{
    /// <summary>
    /// The game's hub, one per process: it owns the display, the sound, the music, the UI
    /// services, the screen stack, the room host and the advisors, holds the running session and
    /// the install's assets, and runs the frame.
    ///
    /// Start: the install folder comes from <c>-openat-install &lt;folder&gt;</c>, else from the
    /// folder <see cref="TryUseInstall"/> last accepted, else the install prompt asks for it.
    /// Once the assets are in, the title screen shows.
    ///
    /// Each frame: input (the scripted input of the AutoRunner instead of the devices while it
    /// drives), the gamepad, the UI services, the screens, the simulation, then the picture; the
    /// screenshot and the virtual pad follow, and LateUpdate hands the frame to the recorder.
    /// </summary>
    public sealed class GameApp : MonoBehaviour
    {
        public const string PrefInstall = "OpenAT.Install";

        public static GameApp Instance { get; private set; }

        /// <summary>The running game, or null in the menus.</summary>
        public GameSession Session;
        /// <summary>The install's pictures, fonts, texts, sounds and game data; null until an install is accepted.</summary>
        public GameAssets Assets { get; private set; }
        public Screen2D Screen { get; private set; }
        public GameAudio Audio { get; private set; }
        public MusicPlayer Music { get; private set; }
        public GameUi Ui { get; private set; }
        public ScreenStack Screens { get; private set; }
        public RoomHost Rooms { get; private set; }
        public AdvisorLayer Advisors { get; private set; }
        /// <summary>This frame's input, as the screens see it.</summary>
        public InputState InputNow { get; private set; }
        /// <summary>Scripted input that replaces the devices while set (AutoRunner).</summary>
        public InputState InjectedInput;

        readonly InputState _live = new InputState();
        AutoRunner _auto;
        VirtualPad _pad;
        GameRecorder _recorder;
        GameScreen _top;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var go = new GameObject("OpenAT.GameApp");
            DontDestroyOnLoad(go);
            go.AddComponent<GameApp>();
        }

        void Awake()
        {
            Instance = this;
            InputNow = _live;
            Screen = gameObject.AddComponent<Screen2D>();
            Screen.Widescreen = PlayerPrefs.GetInt("OpenAT.Widescreen", 1) != 0;
            Audio = gameObject.AddComponent<GameAudio>();
            gameObject.AddComponent<AudioListener>();
            AudioListener.volume = OptionsScreen.Get("DigitalSound", true) ? 1f : 0f;
            Music = MusicPlayer.Create(transform, null);
            Ui = new GameUi(this);
            Ui.Fade.Enabled = PlayerPrefs.GetInt("OpenAT.Fade", 1) != 0;
            Screens = new ScreenStack(this);
            Rooms = new RoomHost(this);
            Advisors = new AdvisorLayer(this);

            string folder = CommandLine.Value("-openat-install");
            if (string.IsNullOrEmpty(folder)) folder = PlayerPrefs.GetString(PrefInstall, null);
            if (string.IsNullOrEmpty(folder) || !TryUseInstall(folder))
                Screens.Set(new InstallPromptScreen());

            _auto = AutoRunner.FromCommandLine(this);
            int port = VirtualPad.RequestedPort();
            if (port > 0)
            {
                _recorder = new GameRecorder();
                _pad = new VirtualPad(port)
                {
                    Shot = SaveFramebuffer,
                    Record = RecordCommand,
                    Music = MusicCommand,
                    Targets = TargetsText,
                    GameState = () => "screen=" + (Screens.Top?.GetType().Name ?? "none") + " fasttravel=" + Ui.FastTravel.StateText,
                };
            }
        }

        void OnDestroy()
        {
            if (_recorder != null && _recorder.Recording) _recorder.Stop();
            _pad?.Dispose();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Takes the folder as the game install when it holds At.exe and the game's gli/ and room/
        /// folders, as the install prompt asks, and its game data loads; the folder is remembered
        /// for the next start and the title screen follows. False leaves everything as it was.
        /// </summary>
        public bool TryUseInstall(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
            string root = Path.GetFullPath(folder);
            if (!Holds(root, "At.exe") || !Holds(root, "gli") || !Holds(root, "room")) return false;
            GameAssets assets;
            try { assets = GameAssets.Load(new GameInstall(root)); }
            catch (Exception e)
            {
                Debug.LogWarning("OpenAT: cannot read the game data in " + root + ": " + e.Message);
                return false;
            }
            PlayerPrefs.SetString(PrefInstall, root);
            PlayerPrefs.Save();

            assets.GameData = ModBoot.Prepare(assets.GameData);
            assets.GameData.UseRealCodes(OptionsScreen.Get("RealCodes", true));
            PlannerTexts.Language = assets.Language;
            Assets = assets;
            Audio.Assets = assets;
            Music.Assets = assets;
            Ui.Init(assets);
            Ui.Pad.PlannerKey = () => RoomHotkeys.KeyFor(RoomIds.Globe, RoomHotkeys.LayoutOf(Assets.Language));
            Ui.Pad.OfficeKey = () => RoomHotkeys.KeyFor(RoomHotkeys.OwnOffice, RoomHotkeys.LayoutOf(Assets.Language));
            Debug.Log("OpenAT: using the install in " + root);
            Screens.Set(ScreenFactory.Create("title") ?? new TitleScreen());
            return true;
        }

        /// <summary>A file or sub-folder of the install, its name matched ignoring case.</summary>
        static bool Holds(string root, string name)
        {
            foreach (string d in Directory.EnumerateFileSystemEntries(root))
                if (string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The running session; without one a new standard game is started for it.</summary>
        public GameSession EnsureSession()
        {
            if (Session == null && Assets != null)
                Session = GameSession.NewGame(Assets, new NewGameSettings());
            return Session;
        }

        /// <summary>Starts a new game with these settings and shows the airport.</summary>
        public void StartNewGame(NewGameSettings settings)
        {
            if (Assets == null) return;
            Ui.SetPaused(false);
            Session = GameSession.NewGame(Assets, settings);
            Rooms.Reset();
            Advisors.ClearQueue();
            Screens.Set(RoomHost.CreateAirportBase());
        }

        /// <summary>Opens the options board over the game, on the given page.</summary>
        public void OpenOptions(OptionsPage page) => Screens.Push(new OptionsScreen(true, page));

        // ------------------------------------------------------------------ frame

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            _live.Capture(Screen.MousePosition);
            // Scripted presses last one frame, and a press becomes a release on the next; they
            // are cleared here rather than at the end of the frame, so the behaviours that read
            // InputNow after this one still see them.
            InjectedInput?.ResetEdges();
            _auto?.Tick(dt);
            InputNow = InjectedInput ?? _live;
            InputState input = InputNow;
            // Capture clears the pad flag of the device input each frame; the scripted input
            // gets the same before the pad writes it.
            if (input != _live) input.PadActive = false;
            // Until an install is in, only the install prompt is up, and its IMGUI reads the mouse
            // and keyboard rather than the frame's input: the scripted input is passed on to them.
            if (Assets == null && input != _live) ToDevices(input);

            // The cursor look of the last frame tells the pad whether it is over a hot spot.
            bool padOn = Session != null ? Session.World.Options.GamepadSupport : Extras.Get("GamepadSupport");
            Ui.Pad.Apply(input, Ui.Targets, Screen.Width, Screen.Height, Ui.Cursor == CursorLook.Hot, padOn, dt);
            Ui.BeginFrame(input);
            if (input.PadFastTravel && !Ui.FastTravel.IsOpen) Ui.FastTravel.TryOpen();
            else if (Ui.FastTravel.IsOpen) Ui.FastTravel.Update(input);

            // The world advances before the screens, so they see this frame's ticks
            // (GameSession.TicksThisFrame; the hall camera follows the walking figure by them).
            Session?.Update(dt);
            ApplyScreens();
            Screens.Update(input, dt);
            ApplyScreens();
            Ui.Pad.EndFrame(input);

            Screen.BeginFrame(Color.black);
            Screens.Draw(Screen);
            Ui.Draw(Screen, input, dt);
            if (_pad != null && VirtualPad.OverlayOn)
                PadOverlay.Draw(Screen, Ui.Pad.Active, VirtualPad.OverlayCorner, VirtualPad.OverlayScale, _pad.Device?.name);
            Screen.EndFrame();

            _auto?.AfterFrame();
            _pad?.Pump();
        }

        /// <summary>
        /// Queues the scripted mouse and typing to the devices, where they arrive next frame. The
        /// mouse goes from frame coordinates to window pixels: Screen2D.MousePosition turned round.
        /// </summary>
        void ToDevices(InputState input)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                int w = UnityEngine.Screen.width, h = UnityEngine.Screen.height;
                float scale = Mathf.Min(w / (float)Screen.Width, h / (float)Screen.Height);
                float x = (w - Screen.Width * scale) / 2f + (input.Mouse.x + 0.5f) * scale;
                float y = h - (h - Screen.Height * scale) / 2f - (input.Mouse.y + 0.5f) * scale;
                InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(x, y) }.WithButton(MouseButton.Left, input.LeftHeld));
            }
            if (Keyboard.current != null)
                foreach (char c in input.Typed) InputSystem.QueueTextEvent(Keyboard.current, c);
        }

        /// <summary>Applies the queued screen changes and tells when another screen is on top.</summary>
        void ApplyScreens()
        {
            Screens.ApplyPending();
            if (Screens.Top == _top) return;
            _top = Screens.Top;
            Debug.Log("OpenAT: screen " + (_top?.GetType().Name ?? "none"));
        }

        void LateUpdate() => _recorder?.Capture(Screen.Target);

        // ------------------------------------------------------------------ test hooks

        /// <summary>Writes the current frame to a PNG file.</summary>
        public void SaveFramebuffer(string path)
        {
            RenderTexture rt = Screen.Target;
            if (rt == null || string.IsNullOrEmpty(path)) return;
            int w = rt.width, h = rt.height;
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
            {
                if (req.hasError) { Debug.LogWarning("OpenAT: screenshot readback failed"); return; }
                var frame = new Texture2D(w, h, TextureFormat.RGBA32, false);
                frame.LoadRawTextureData(req.GetData<byte>(0).ToArray());
                string full = Path.GetFullPath(path);
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(full, frame.EncodeToPNG());
                Destroy(frame);
            });
            AsyncGPUReadback.WaitAllRequests();
        }

        /// <summary>record start &lt;file&gt; [fps] | stop | status</summary>
        string RecordCommand(string cmd)
        {
            string[] a = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (a.Length > 0 ? a[0].ToLowerInvariant() : "")
            {
                case "start":
                    if (a.Length < 2) return "error record start <file> [fps]";
                    int fps = a.Length > 2 && int.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int f) ? f : 30;
                    return _recorder.Start(Screen.Target, a[1], fps);
                case "stop": return _recorder.Stop();
                case "status": return _recorder.Status;
                default: return "error record start <file> [fps] | stop | status";
            }
        }

        /// <summary>music on | off | status</summary>
        string MusicCommand(string cmd)
        {
            if (Music == null) return "error no music";
            switch (cmd)
            {
                case "on": Music.Play(Music.Current ?? "SOUND/title.mid", true); break;
                case "off": Music.Stop(); break;
                case "status": break;
                default: return "error music on|off|status";
            }
            return (Music.IsPlaying ? "playing " + Music.Current : "stopped")
                + " " + Music.PositionSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                + "/" + Music.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>Last frame's pad targets as "x,y,w,h" separated by ';'.</summary>
        string TargetsText()
        {
            var sb = new StringBuilder();
            foreach (RectInt r in Ui.Targets.Rects)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(r.x).Append(',').Append(r.y).Append(',').Append(r.width).Append(',').Append(r.height);
            }
            return sb.ToString();
        }
    }
}
