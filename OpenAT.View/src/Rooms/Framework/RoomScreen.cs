using OpenAT.Sim.Core;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Framework;

/// <summary>
/// A game room: a full 640x440 picture with hot spots, drawn under a 640x40
/// status bar. Rooms do not touch the simulation directly - an action goes
/// through <see cref="StatusBar"/> (pull-downs), the mail desk, or
/// <see cref="GameSession"/>, which keeps the screen, the savegame and the
/// world in step.
/// </summary>
public abstract class RoomScreen : GameScreen, IStatusBarHost, IDialogStage
{
    public const int ExitId = 999;
    public const int CanvasWidth = 640, CanvasHeight = 440;

    /// <summary>Which id this room answers to from a save file. Read from the
    /// <see cref="RoomAttribute"/> on the class, so the attribute is the one
    /// place an id is spelled out.</summary>
    public int RoomId { get; internal set; }

    /// <summary>Who an event or dialog is addressed to when the room does not
    /// say otherwise.</summary>
    protected virtual int DefaultDialogPartner => -1;

    /// <summary>The ambience volume this room sets on entry; null leaves it
    /// as it is.</summary>
    public virtual int? AmbientVolume => RoomAmbience.For(RoomId);

    /// <summary>Whether this room is shown as a pane on the phone rather than
    /// walked into.</summary>
    public bool IsPhonePane { get; internal set; }

    public OpenAT.View.UI.Menus.MenuHost Menus { get; private set; } = null!;
    public DialogSession Dialog { get; private set; } = null!;

    /// <summary>Canvas left edge: the fixed 640 logical px are centred on
    /// whatever width the screen is drawn at, and the background is
    /// drawn wide enough to cover it. At the original size this is 0.</summary>
    public int CanvasX => PaneOriginX ?? OX;

    protected int RX => CanvasX;

    internal int? PaneOriginX;

    protected readonly StatusBar Bar = new();
    private int _hoverId = -1;

    protected RoomScreen()
    {
        // Only the first attribute found sets the id here; the registry overwrites it with the id
        // actually asked for.
        var attrs = GetType().GetCustomAttributes(typeof(RoomAttribute), false);
        foreach (RoomAttribute a in attrs) { RoomId = a.Id; break; }
    }
    protected abstract string? Library { get; }
    protected abstract string? Background { get; }
    private Texture2D? _bg;
    private bool _entered;

    public override void OnEnter()
    {
        // A phone pane borrows the running session and stops after Prepare, so it never registers
        // as the current room, marks a visit or changes ambience.
        if (!IsPhonePane) App.EnsureSession();
        Prepare();
        if (IsPhonePane) return;
        App.Rooms.Attach(this);
        App.Advisors.NoComments();
        if (AmbientVolume is { } vol) App.Audio.SetGlobalAmbientVolume(vol);
        // The first-visit help text, shown once per installation.
        SetRoomVisited();
        // OnRoomEnter runs once per instance, even if OnEnter is called again for the same screen.
        if (!_entered)
        {
            _entered = true;
            OnRoomEnter();
        }
    }

    /// <summary>Builds the room's controls and loads its art. The host app calls
    /// it before the first draw (so the cursor styling the pull-downs set on
    /// entry is already in effect that frame); <see cref="OnEnter"/> repeats it
    /// as a no-op, except that it reloads a background unloaded on exit.</summary>
    internal void Prepare()
    {
        // Menus doubles as the "already prepared" flag, which makes a second call harmless.
        if (Menus != null)
        {
            _bg ??= Library != null && Background != null
                ? Assets.Texture(Library, Background) : null;
            return;
        }
        Menus = new MenuHost(App, () => CanvasX);
        Dialog = new DialogSession(this);
        _bg = Library != null && Background != null
            ? Assets.Texture(Library, Background) : null;
        OnCreate();
    }

    /// <summary>Rooms override this to build controls and load their art. The
    /// per-visit work belongs in <see cref="OnRoomEnter"/>.</summary>
    protected virtual void OnCreate() { }

    /// <summary>Setup run the first time the room is entered: pick today's
    /// picture and start its animation.</summary>
    protected virtual void OnRoomEnter() { }

    public override void OnExit()
    {
        // Dialog is null if OnExit comes before any Prepare.
        Dialog?.Stop();
        App.Audio.StopVoice();
        if (_ambientLoop != null) { App.Audio.StopLoop(_ambientLoop); _ambientLoop = null; }
        OnLeaveRoom();
        // Library art is unloaded on exit, so the cached _bg is dropped and Prepare loads it again
        // when the same instance is re-entered.
        if (Library != null) { Assets.Unload(Library); _bg = null; }
    }

    protected virtual void OnLeaveRoom() { }

    private AudioSource? _ambientLoop;

    /// <summary>Looping ambience: starts a sound from the SOUND folder that
    /// plays until the room is left or <see cref="StopAmbientLoop"/> is
    /// called.</summary>
    protected void PlayAmbientLoop(string file)
    {
        // With effects muted no loop is started at all, so raising the volume later does not bring
        // it back until the room calls this again.
        if (IsPhonePane || App.Audio.EffectsVolume <= 0f) return;
        // Only one loop per room: a new file replaces the old one.
        if (_ambientLoop != null) App.Audio.StopLoop(_ambientLoop);
        _ambientLoop = App.Audio.PlayLoop("SOUND/" + file, App.Audio.EffectsVolume);
    }

    protected void StopAmbientLoop()
    {
        if (_ambientLoop != null) { App.Audio.StopLoop(_ambientLoop); _ambientLoop = null; }
    }

    /// <summary>Background sound in the SOUND folder. Each keeps its own timer
    /// and draws a fresh random wait each time it fires.</summary>
    private sealed class AmbientFx
    {
        public string File;
        public int AvgMs;
        public float Volume;
        public float Next;
    }
    /// <summary>
    /// Five slots; a slot index outside 0..4 throws.
    /// </summary>
    private readonly AmbientFx[] _fx = new AmbientFx[5];
    private readonly System.Random _rng = new();

    /// <summary>Queue the assistant's help text for this room on its first
    /// entry, and persist the ledger so it appears once per installation,
    /// not once every launch.</summary>
    private void SetRoomVisited()
    {
        int desc = RoomIds.DescriptionIndex(RoomId);
        // The in-memory visit ledger is marked before the early returns, so even rooms without
        // help count as visited.
        bool firstTime = !App.Rooms.WasVisited(RoomId);
        App.Rooms.MarkVisited(RoomId);
        if (desc == 0 || !firstTime) return;
        // Difficulty 0 switches the advisor off entirely.
        if (App.Session is { } s && s.World.Difficulty == 0) return;

        // The installation-wide ledger is a bitmask in one int keyed by help block, so shared
        // blocks show only once; blocks up to 27 fit in the 32 bits.
        int visited = PlayerPrefs.GetInt("OpenAT.RoomDescriptions", 0);
        if ((visited & 1 << desc) != 0) return;
        PlayerPrefs.SetInt("OpenAT.RoomDescriptions", visited | 1 << desc);

        // Shared blocks read their text under the first room of the group, OfficeA or PersonalA.
        int room = RoomIds.IsOffice(RoomId) ? RoomIds.OfficeA
            : desc == 2 ? RoomIds.PersonalA : RoomId;
        // Text ids are 10000 plus the room, e.g. Bank 100 reads Tuto 10100.
        string? text = Assets.StdText.Get("Tuto", 10000 + room);
        if (text != null)
            App.Advisors.Queue(AdvisorKind.Assistant, text,
                AdvisorUrgency.Normal);
    }

    /// <summary>A sound played at random intervals: a wait of
    /// average/2 .. average*3/2 milliseconds, then the sound and a fresh wait.
    /// <paramref name="startWaitMs"/> is taken off the first wait.</summary>
    protected void SetBackgroundFx(int slot, string file, int avgWaitMs,
                                   int startWaitMs = 0, int volumePct = 100)
    {
        // With ambience muted the slot is left as it was.
        if (PlayerPrefs.GetFloat("OpenAT.AmbienceVolume", 1f) <= 0) return;
        // First wait example: avgWaitMs 4000 gives 2000..5960 ms, less startWaitMs.
        _fx[slot] = new AmbientFx
        {
            File = "SOUND/" + file,
            AvgMs = avgWaitMs,
            Volume = volumePct / 100f,
            Next = Time.unscaledTime +
                (avgWaitMs * (50 + _rng.Next(100)) / 100f - startWaitMs) / 1000f
        };
    }

    /// <summary>Opens the staged conversation for this room. Direction, opening
    /// media and the fly/talk split are decided in <see cref="DialogSession"/>.</summary>
    public void StartDialog(int talker,
                            DialogMedium medium = DialogMedium.Air,
                            int par1 = -1, int par2 = -1, int par3 = -1) =>
        Dialog.Start(talker, medium, par1, par2, par3);

    public bool IsDialogOpen => Dialog != null && Dialog.IsOpen;

    /// <summary>What the person across the desk does while a conversation plays,
    /// mapped to whatever this room's actors call themselves.</summary>
    public virtual SmackerPerson? PartnerAnimation(
        int talker, DialogMedium medium) => null;

    /// <summary>Whether this room is the conversation partner's own office - it
    /// reacts to its legs instead of miming on the phone.</summary>
    public virtual bool IsOwnOffice => false;

    /// <summary>Called when a conversation in this room has ended.</summary>
    public virtual void OnDialogStopped(int talker) { }

    /// <summary>Hot-spot test in room coordinates (the original 640x440 frame).
    /// Registers the rectangle with the cursor decision regardless of whether
    /// the mouse is inside, so <see cref="UI.UiState.FinishFrame"/> can test every
    /// spot from last frame.</summary>
    protected bool Hot(int x1, int y1, int x2, int y2, int id,
                       int tooltip = 0, CursorLook look = CursorLook.Hot)
    {
        var m = App.InputNow.Mouse;
        // Only x is shifted; the canvas is centred horizontally but always starts at the top.
        int rx = m.x - RX, ry = m.y;
        // Every spot is registered before the inside test, even when the mouse is elsewhere.
        App.Ui.Targets.Add(x1 + RX, y1, x2 + RX, y2);
        // Edges are inclusive on both sides.
        if (rx < x1 || rx > x2 || ry < y1 || ry > y2) return false;
        _hoverId = id;
        App.Ui.Cursor = look;
        if (tooltip != 0) App.Ui.Tooltip.Set(tooltip);
        return true;
    }

    /// <summary>A hot spot that leaves the room through its door
    /// (<c>CursorMode.Exit</c>).</summary>
    protected bool Exit(int x1, int y1, int x2, int y2)
        => Hot(x1, y1, x2, y2, ExitId, 0, CursorLook.Exit);

    /// <summary>Rooms test their hot spots here each frame; a click on the one
    /// under the cursor goes to <see cref="OnClick"/>.</summary>
    protected virtual void Hotspots(InputState input) { }

    protected virtual void OnClick(int id) { }

    /// <summary>Per-frame picture animation hook (expression loops, etc.).</summary>
    public virtual void Animate(float dt) { }

    public override void Update(InputState input, float dt)
    {
        // Update can come before OnEnter, so preparation is guaranteed here as well.
        if (Menus == null) Prepare();
        Animate(dt);
        Menus.Animate(dt);
        PumpAmbience();
        App.Advisors.Update(dt, CanvasX, input, !Menus.IsOpen);
        // Pull-down titles live below the room; while a menu is open only the
        // bar and the menu take input.
        int barTop = Screen.Height - 40;
        bool inBar = input.Mouse.y >= barTop;
        if (Menus.IsOpen)
        {
            if (inBar) Bar.Update(this, input);
            Menus.Update(input, dt);
            return;
        }
        // Order matters: bar, then keys, then an open dialog all take input ahead of the hot
        // spots.
        if (Bar.Update(this, input)) return;
        if (HandleKeys(input)) return;
        if (IsDialogOpen) { Dialog.Update(input, dt); return; }

        // Reset each frame so a click only reaches a spot the cursor is over now.
        _hoverId = -1;
        // With a pad active, spots are tested even when the mouse sits in the bar.
        if (!inBar || input.PadActive) Hotspots(input);
        if (input.LeftDown && !input.Consumed && !inBar && _hoverId >= 0)
        {
            input.Consume();
            // The tutorial may swallow the click; the input stays consumed either way.
            if (OpenAT.View.Tutorial.TutorialView.BlockClick(this, _hoverId)) return;
            if (_hoverId == ExitId) Leave();
            else OnClick(_hoverId);
        }
        else if (input.RightDown && !input.Consumed)
        {
            if (!inBar || input.PadActive)
            {
                input.Consume();
                if (OpenAT.View.Tutorial.TutorialView.BlockRightClick(this)) return;
                Leave();
            }
        }
    }

    /// <summary>Rooms that leave somewhere other than the usual way override
    /// this.</summary>
    protected virtual void Leave() => App.Rooms.Leave();

    /// <summary>Keys that work in every room: the option keys, Space to cancel
    /// the tutorial, + and - for the game speed and Tab for the end-of-day
    /// menu; the rest go to <see cref="RoomHotkeys.Handle"/>.</summary>
    private bool HandleKeys(InputState input)
    {
        var session = App.Session;
        if (RoomHotkeys.HandleOptionKeys(App, input, IsDialogOpen)) return true;
        if (session is null) return false;
        if (input.Space && !IsDialogOpen && OpenAT.View.Tutorial.TutorialView.Active)
        {
            OpenAT.View.Tutorial.TutorialView.Cancel(App);
            return true;
        }

        // + and - change the game speed even when nothing is open.
        foreach (char c in input.Typed)
        {
            // Speed cycles 0..3; adding 3 mod 4 steps down without going negative, so 0 goes to 3.
            if (c == '+') session.Local.GameSpeed = (session.Local.GameSpeed + 1) % 4;
            else if (c == '-') session.Local.GameSpeed = (session.Local.GameSpeed + 3) % 4;
        }

        // Tab opens the request menu on its end-of-day item.
        if (input.Tab && RoomHotkeys.GlobalKeysAllowed(App, session.World, IsDialogOpen))
        {
            Menus.Open(RequestMenu.Create(RequestMenu.CallItADay, null,
                () => GameFlow.CallItADay(App), null),
                new Vector2Int(320, 220), 0.17f, false);
            return true;
        }

        return RoomHotkeys.Handle(App, input, IsDialogOpen);
    }

    private void PumpAmbience()
    {
        float now = Time.unscaledTime;
        foreach (var a in _fx)
            if (a != null && now >= a.Next)
            {
                App.Audio.PlayAmbient(a.File, a.Volume);
                // Same spread as the first wait: half to one and a half times the average, in
                // seconds.
                a.Next = now + a.AvgMs * (50 + _rng.Next(100)) / 100000f;
            }

    }

    /// <summary>Using an inventory item on this room (<c>ItemMenu</c>). Rooms
    /// that react to items override it.</summary>
    public virtual void UseItem(int slot, int item)
    {
        if (IsDialogOpen) return;

        OpenAT.View.Rooms.Items.ItemUseView.Use(
            this, slot, item, RoomId, DefaultDialogPartner);
    }

    public override void Draw(Screen2D s)
    {
        // Draw order sets the layers: canvas, tutorial glows, dialog, bar, menus, advisors, then
        // overlays.
        DrawCanvas(s, sides: true);
        OpenAT.View.Tutorial.TutorialView.DrawGlows(
            s, CanvasX, RoomId, TutorialBlockOrigin);
        Dialog.Draw(s);
        if (ShowsStatusBar) Bar.Draw(s, this, App.InputNow);
        Menus.Draw(s, App.InputNow);
        App.Advisors.Draw(s, CanvasX);
        DrawOverlay(s);
    }

    protected virtual Vector2Int? TutorialBlockOrigin => null;

    /// <summary>The menu bar belongs to the 640x440 game canvas; a background
    /// taller than the canvas fills the whole screen and hides it.</summary>
    protected bool ShowsStatusBar => _bg == null || _bg.height <= CanvasHeight;

    /// <param name="sides">Fill the area left and right of the canvas with a
    /// dimmed background. Overlays that cover the room (the statistics
    /// column) want the room's own extra view instead.</param>
    internal void DrawCanvas(Screen2D s, bool sides)
    {
        int rx = RX;                        // canvas left edge, centred
        if (_bg != null)
        {
            if (sides && rx > 0)
            {
                WideFill.Sides(s, _bg, rx, 0);
                // Vignette so the canvas itself reads as the focus.
                // 47% black over the wide background's own flank bands.
                var shade = new Color32(0, 0, 0, 120);
                // Alpha 120 of 255 is about 47 percent.
                s.FillRect(new RectInt(0, 0, rx, _bg.height), shade);
                s.FillRect(new RectInt(rx + CanvasWidth, 0, s.Width - rx - CanvasWidth, _bg.height), shade);
            }
            s.Draw(_bg, rx, 0);
        }
        else if (sides)
            s.FillRect(new RectInt(0, 0, s.Width, CanvasHeight), Color.black);
        // Room content is clipped to the canvas.
        s.PushClip(new RectInt(rx, 0, CanvasWidth,
                               _bg != null ? _bg.height : CanvasHeight));
        DrawRoom(s);
        s.PopClip();
    }

    /// <summary>Room content drawn in room coordinates (origin at canvas x0 on screen).</summary>
    protected virtual void DrawRoom(Screen2D s) { }

    /// <summary>Overlays drawn in screen coordinates.</summary>
    protected virtual void DrawOverlay(Screen2D s) { }

    protected GameClock? Clock => App.Session?.World.Clock;
}
