using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI;

/// <summary>Base class for a screen on the screen stack.</summary>
public abstract class GameScreen
{
    /// <summary>The App this screen runs on.</summary>
    public GameApp App { get; internal set; }
    protected GameAssets Assets => App.Assets;
    protected Screen2D Screen => App.Screen;
    /// <summary>Whether this screen hides the screens beneath it.</summary>
    public virtual bool Opaque => true;

    /// <summary>Horizontal offset of the centred design area.</summary>
    protected int OX => App.Screen.CenterX;

    public virtual void OnEnter() { }
    public virtual void OnExit() { }
    public virtual void Update(InputState input, float dt) { }
    public abstract void Draw(Screen2D s);

    protected RectInt R(int x, int y, int w, int h) => new(OX + x, y, w, h);
}

/// <summary>Game-wide UI services — tooltips, the software cursor, the pause overlay, the pad focus border and the
/// fast-travel menu.</summary>
public sealed class GameUi
{
    private readonly GameApp _app;
    public readonly Tooltip Tooltip = new();
    public readonly GamepadInput Pad = new();
    public readonly PadTargets Targets = new();
    public CursorLook Cursor;
    public int WaitCounter;   // cursor drawn as WAIT while nonzero
    public bool SoftwareCursor = true;
    public bool Paused { get; private set; }
    /// <summary>Fade level of the pause overlay.</summary>
    private float _pauseBlend;
    public readonly FastTravelMenu FastTravel;
    public GameUi(GameApp app) { _app = app; FastTravel = new FastTravelMenu(app); }
    public UiKit Kit { get; private set; }
    public readonly Crossfade Fade = new();

    public void Init(GameAssets assets)
    {
        Kit = new UiKit(assets);
        UnityEngine.Cursor.visible = !SoftwareCursor;
    }
    /// <summary>Pauses or resumes the world.</summary>
    public void SetPaused(bool on)
    {
        // A repeated call with the same value does nothing, so the world's Paused flag is only
        // written on a real change.
        if (Paused == on) return; Paused = on;
        if (_app.Session != null) _app.Session.World.Paused = on;
    }

    /// <summary>Called before screens update: pause toggle, click to resume or dismiss the tooltip, and tooltip reveal latching.</summary>
    public void BeginFrame(InputState input)
    {
        Cursor = CursorLook.Normal;
        Tooltip.BeginFrame();
        Targets.Begin(_app.Screen.Width, _app.Screen.Height); // each frame's first screen re-registers (last registration wins)
        // A click always dismisses the tooltip; while paused it also resumes the game and is
        // consumed, so it does not reach the screen underneath.
        if (input.LeftDown) { Tooltip.HideNow(); if (Paused) { SetPaused(false); input.Consume(); } } // click the PAUSE window back to resume
        if (input.F1) Tooltip.ShowNow();
        if (input.PauseKey && _app.Session != null) SetPaused(!Paused);
    }

    /// <summary>Final pass each frame, drawn above everything.</summary>
    public void Draw(Screen2D s, InputState input, float dt)
    {
        if (Kit == null) return;
        // the playfield keeps drawing, darkened, while the pause window fades in
        _pauseBlend = Mathf.MoveTowards(_pauseBlend, Paused ? 1f : 0f, dt * 2.5f);
        if (_pauseBlend > 0f)
        {
            s.FillRect(new RectInt(0, 0, s.Width, s.Height), new Color32(0, 0, 0, (byte)(_pauseBlend * 160)));
            var tex = Kit.Assets.Texture("room/pause.gli", "PAUSE");
            s.Draw(tex, (s.Width - tex.width) / 2, 0, new Color32(255, 255, 255, (byte)(_pauseBlend * 255)));
        }
        // The pad focus border is hidden while paused or while the radial menu covers the screen.
        if (input.PadActive && !Paused && !FastTravel.IsOpen) DrawPadFocus(s, input.Mouse); // yellow border around the focused pad target
        FastTravel.Draw(s, Kit);
        // The tooltip is skipped while the menu is open, because the menu covers the objects it
        // would describe.
        if (!FastTravel.IsOpen) Tooltip.Draw(s, Kit, input.Mouse);
        // The crossfade goes after the overlays and before the cursor, so the cursor is never
        // dissolved.
        Fade.Draw(s, dt);
        DrawCursor(s, input.Mouse);
    }
    /// <summary>Yellow border around the pad target under the cursor; nothing when no target is registered there.</summary>
    private void DrawPadFocus(Screen2D s, Vector2Int m)
    {
        int i = Targets.At(m); if (i < 0) return;
        var r = Targets.Rects[i];
        var yellow = new Color32(255, 230, 120, 200);
        s.FillRect(new RectInt(r.x - 1, r.y - 1, r.width + 2, 1), yellow);
        s.FillRect(new RectInt(r.x - 1, r.yMax, r.width + 2, 1), yellow);
        s.FillRect(new RectInt(r.x - 1, r.y, 1, r.height), yellow);
        s.FillRect(new RectInt(r.xMax, r.y, 1, r.height), yellow);
    }

    /// <summary>Software mouse cursor: arrow, hot, scroll arrows, move, wait, and the animated exit and walk signs.
    /// The None look draws nothing.</summary>
    private void DrawCursor(Screen2D s, Vector2Int m)
    {
        if (!SoftwareCursor || m.x < 0) return;
        // Paused forces the plain arrow and a nonzero WaitCounter forces the wait look, both ahead
        // of whatever look the screens set this frame.
        var look = Paused ? CursorLook.Normal : WaitCounter > 0 ? CursorLook.Wait : Cursor;
        string name; int ox = 0, oy = 0; string glf = "gli/glbasis.gli";
        // One animation tick every 32 ms; the exit sign advances every second tick through frames
        // 01 to 12, and the walk signs go through 01 to 09.
        var t = (int)(Time.unscaledTime * 1000) / 32;
        switch (look)
        {
            case CursorLook.None: return;
            case CursorLook.Hot: name = "CURSORH"; break;
            case CursorLook.Exit: name = "EXIT" + (1 + (t / 2) % 12).ToString("00"); ox = 15; oy = 12; break;
            case CursorLook.Left: name = "CURSORL"; ox = 2; oy = 16; break;
            case CursorLook.Right: name = "CURSORR"; ox = 29; oy = 16; break;
            case CursorLook.MoveH: name = "CURSORV"; ox = 16; break;
            case CursorLook.MoveV: name = "CURSORW"; oy = 16; break;
            case CursorLook.Wait: name = "CURSORS"; ox = 16; oy = 16; break;
            case CursorLook.WalkLeft: glf = "gli/glstd.gli"; name = "CWALKL" + (t % 9 + 1).ToString("00"); ox = 24; oy = 13; break;
            case CursorLook.WalkRight: glf = "gli/glstd.gli"; name = "CWALKR" + (t % 9 + 1).ToString("00"); ox = 24; oy = 13; break;
            default: name = "CURSOR"; break;
        }
        // Subtracting the per-look offset puts each sprite's hotspot on the mouse position.
        s.Draw(Kit.Assets.Texture(glf, name), m.x - ox, m.y - oy);
    }
}
