/*
 * Builds a ring of fast-travel destinations from the keyboard hotkey targets and keeps one of them
 * selected. TryOpen checks the world, the pad option, the hotkey gate and the top screen, then
 * fills the list and sets Session.HoldTime; Close clears it again. While the menu is open, Update
 * turns the stick heading and d-pad steps into a selection, then wipes and consumes the frame's
 * input so the screens beneath see none of it. Go closes the menu and asks RoomHotkeys to travel;
 * if that fails, the name is kept for 1.5 s and Draw shows it as a note while the menu is closed.
 */
using System.Collections.Generic;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OpenAT.View.UI;

/// <summary>Full-screen radial fast-travel picker, opened from the gamepad on room and airport screens. The destinations
/// are the keyboard hotkey targets, placed evenly on a circle; the game clock holds while the menu is open.</summary>
public sealed class FastTravelMenu
{
    private readonly GameApp _app;
    /// <summary>
    /// Index into _entries; it survives between openings and BuildEntries resets it to 0 only when
    /// it falls out of range.
    /// </summary>
    private int _sel;
    /// <summary>
    /// Unscaled time of opening, so the same fast-travel press that opened the menu cannot close it
    /// within 0.1 s.
    /// </summary>
    private float _openedAt;
    private float _noteUntil;
    private string _note;
    /// <summary>
    /// Last frame's quantized d-pad, so holding a direction steps only once.
    /// </summary>
    private Vector2Int _dpadPrev;
    public bool IsOpen { get; private set; }
    private readonly List<(int target, string name)> _entries = new();

    public FastTravelMenu(GameApp app) { _app = app; }
    /// <summary>
    /// Selection index plus name with spaces turned into underscores, e.g. index 2 on "Planner
    /// (globe)" gives "2:Planner_(globe)".
    /// </summary>
    public string StateText => !IsOpen || _entries.Count <= 0 ? "closed" : _sel + ":" + _entries[_sel].name.Replace(' ', '_');
    public bool TryOpen()
    {
        // No world, pad support off, or hotkeys not allowed right now: the menu stays shut.
        var w = _app.Session?.World; if (w == null || !w.Options.GamepadSupport || !RoomHotkeys.KeysAllowed(_app, w, false)) return false;
        var top = _app.Screens.Top;
        // A room with a dialog or its menus open keeps its own input.
        if (top is RoomScreen rs && (rs.IsDialogOpen || rs.Menus?.IsOpen == true)) return false;
        if (top is not (RoomScreen or Airport.AirportScreen)) return false;
        // With nothing to pick, the menu stays closed and the clock is not held.
        BuildEntries(); if (_entries.Count == 0) return false;
        IsOpen = true; _openedAt = Time.unscaledTime; _note = null;
        if (_app.Session != null) _app.Session.HoldTime = true; // the game clock holds while browsing
        _app.Audio.Play("SOUND/click.raw");
        return true;
    }
    /// <summary>
    /// The IsOpen guard makes a repeated Close a no-op, so HoldTime is left alone.
    /// </summary>
    public void Close() { if (!IsOpen) return; IsOpen = false; if (_app.Session != null) _app.Session.HoldTime = false; }
    /// <summary>
    /// Fixed clockwise order of candidate targets; BuildEntries skips those the current layout
    /// lacks.
    /// </summary>
    private static readonly int[] Order = { 10, 6, 111, 103, 121, 100, 105, 110, 104, 85, 109, 107, 11, 101, 102, 84, 80, 125, 123, 115, 118 };

    private void BuildEntries()
    {
        _entries.Clear();
        // The target set depends on the keyboard layout chosen by the asset language.
        var set = new HashSet<int>(RoomHotkeys.Targets(RoomHotkeys.LayoutOf(_app.Assets.Language)));
        var w = _app.Session.World;
        foreach (var t in Order)
        {
            if (!set.Contains(t)) continue;
            // Targets with no tip text are left out of the ring.
            var name = Name(t, w); if (!string.IsNullOrEmpty(name)) _entries.Add((t, name));
        }
        // The previous selection is kept whenever it still indexes the rebuilt list.
        if (_sel >= _entries.Count) _sel = 0;
    }

    /// <summary>The destination's name from the toolbox tip text, with the airline filled in and trimmed.</summary>
    private string Name(int target, OpenAT.Sim.World w)
    {
        var de = _app.Assets.Language == Formats.TextResource.Language.German;
        int tip = target;
        // Office and personal targets are looked up under the local player's own room id; globe
        // and telescope get fixed labels.
        if (target == RoomIds.OfficeA) tip = RoomIds.OfficeOf(w.LocalPlayer);
        else if (target == RoomIds.PersonalA) tip = RoomIds.PersonalOf(w.LocalPlayer);
        else if (target == RoomIds.Globe) return de ? "Planer (Globus)" : "Planner (globe)";
        else if (target == RoomIds.Rushmore) return de ? "Fernrohr" : "Telescope";
        // Tip texts sit at 5000 plus the room id in the Tool section; a missing text returns null
        // and drops the entry.
        var tool = _app.Assets.StdText.Get("Tool", 5000 + tip); if (tool == null) return null;
        // Uses an empty string when the local airline is unset.
        if (tool.Contains("%s")) tool = tool.Replace("%s", w.Local.Airline ?? "");
        return tool.Trim();
    }
    public void Update(InputState input)
    {
        if (!IsOpen) return; // caller gates
        var pad = UnityEngine.InputSystem.Gamepad.current;
        if (pad != null && _entries.Count > 0)
        {
            // The left stick wins; the right stick is read only while the left is under half
            // deflection.
            var stick = pad.leftStick.ReadValue(); if (stick.magnitude < 0.5f) stick = pad.rightStick.ReadValue();
            if (stick.magnitude >= 0.5f) // radial: one sector per entry from the stick heading
            {
                // Heading runs clockwise from up: atan2(x, y) gives 0 for up and 90 for right, and
                // negatives are wrapped into 0..360.
                float a = Mathf.Atan2(stick.x, stick.y) * Mathf.Rad2Deg; if (a < 0) a += 360;
                // Rounds to the nearest sector centre, e.g. 8 entries have 45° sectors, and a
                // stick at 350° gives round(7.78)=8, which mod 8 is 0, the top entry.
                _sel = Mathf.RoundToInt(a / (360f / _entries.Count)) % _entries.Count;
            }
            // Each d-pad axis is quantized to -1, 0 or 1 at half press.
            var d = pad.dpad.ReadValue(); var dq = new Vector2Int(d.x > .5f ? 1 : d.x < -.5f ? -1 : 0, d.y > .5f ? 1 : d.y < -.5f ? -1 : 0);
            // Right or down steps clockwise and left or up steps back; adding Count keeps the
            // index non-negative, e.g. up at index 0 of 8 gives (0-1+8)%8=7.
            if (dq != _dpadPrev && dq != Vector2Int.zero) { int s = (dq.x > 0 || dq.y < 0) ? 1 : -1; _sel = (_sel + s + _entries.Count) % _entries.Count; _app.Audio.Play("SOUND/change.raw"); }
            _dpadPrev = dq;
            // Click travels; Back closes, as does the fast-travel button once 0.1 s have passed.
            if (PadBindings.Pressed(pad, PadAction.Click)) Go();
            // back or the fast-travel button close the menu
            else if (PadBindings.Pressed(pad, PadAction.Back) || (PadBindings.Pressed(pad, PadAction.FastTravel) && Time.unscaledTime - _openedAt > 0.1f)) Close();
        }
        // Escape closes the menu even without a pad.
        if (input.Escape) Close();
        // Modal: input must not reach the screens beneath the overlay.
        input.LeftDown = input.LeftHeld = input.LeftUp = input.RightDown = input.RightHeld = input.RightUp = false;
        input.Escape = input.Enter = input.Tab = input.Space = false;
        input.LeftPressed = input.RightPressed = input.UpPressed = input.DownPressed = false;
        input.Left = input.Right = input.Up = input.Down = false;
        input.Typed.Clear(); input.Wheel = 0; input.PadShoulder = 0;
        input.Consume();
    }
    /// <summary>Sends the walker to the selected destination; when it can't be reached now, shows a short note.</summary>
    private void Go()
    {
        var (target, name) = _entries[_sel];
        // Closing first releases HoldTime before Travel is asked to move the walker.
        Close();
        if (RoomHotkeys.Travel(_app, target, run: true)) { _app.Audio.Play("SOUND/click.raw"); return; }
        // The note is drawn by Draw only while the menu is closed.
        _note = name; _noteUntil = Time.unscaledTime + 1.5f;
    }
    public void Draw(Screen2D s, UiKit kit)
    {
        // "not reachable" note, drawn while closed
        if (!IsOpen)
        {
            if (_note != null && Time.unscaledTime < _noteUntil)
                kit.SmallRed?.Draw(s, s.Width / 2, 200, _note + (_app.Assets.Language == Formats.TextResource.Language.German ? ": jetzt nicht erreichbar" : ": not reachable now"), TextAlign.Center);
            return;
        }
        // The horizontal radius shrinks on narrow screens, e.g. width 640 gives min(310, 250)=250.
        int cx = s.Width / 2, cy = 210; int n = _entries.Count;
        float rx = Mathf.Min(310, s.Width / 2 - 70), ry = 172;
        s.FillRect(new Rect(0, 0, s.Width, s.Height), new Color32(0, 0, 0, 170));
        // 96 dots along an inner ellipse that is 40 px narrower and 28 px shorter than the label
        // ring.
        for (int i = 0; i < 96; i++) { float a = i * Mathf.PI * 2 / 96f; s.FillRect(new Rect(cx + Mathf.Sin(a) * (rx - 40) - 1, cy - Mathf.Cos(a) * (ry - 28) - 1, 2, 2), new Color32(120, 140, 170, 160)); } // ring track
        var f = kit.SmallBlack;
        for (int i = 0; i < n; i++)
        {
            // Entry i sits at i·360/n degrees clockwise from the top, the same sector centres
            // Update rounds to, so the stick points at the selected pill.
            float a = i * Mathf.PI * 2 / n; int x = cx + Mathf.RoundToInt(Mathf.Sin(a) * rx), y = cy - Mathf.RoundToInt(Mathf.Cos(a) * ry);
            // Pill width is the label width plus 8, or 68 with no font.
            var txt = Short(_entries[i].name); int pw = (f?.Measure(txt) ?? 60) + 8; bool sel = i == _sel;
            var pill = new RectInt(x - pw / 2, y - 7, pw, 14);
            s.FillRect(new RectInt(pill.x - 1, pill.y - 1, pill.width + 2, pill.height + 2), sel ? new Color32(255, 230, 120, 255) : new Color32(20, 22, 28, 255));
            s.FillRect(pill, sel ? new Color32(255, 246, 200, 255) : new Color32(222, 214, 190, 255));
            f?.Draw(s, x, y - 4, txt, TextAlign.Center);
            // Draws dots from 4/18 to 17/18 of the way from the centre toward the selected entry.
            if (sel) for (int t = 4; t < 18; t++) s.FillRect(new Rect(cx + Mathf.Sin(a) * (rx - 40) * t / 18f - 1.5f, cy - Mathf.Cos(a) * (ry - 28) * t / 18f - 1.5f, 3, 3), new Color32(255, 230, 120, 220)); // gold arrow
        }
        // centre: selected destination (big)
        var big = kit.NormalGreen ?? kit.SmallBlack; int cw = Mathf.Max(170, (big?.Measure(_entries[_sel].name) ?? 150) + 24);
        // The centre box is at least 170 px wide, with a 1 px gold frame.
        s.FillRect(new RectInt(cx - cw / 2 - 1, cy - 15, cw + 2, 42), new Color32(255, 230, 120, 255));
        s.FillRect(new RectInt(cx - cw / 2, cy - 14, cw, 40), new Color32(16, 20, 30, 255));
        big?.Draw(s, cx, cy - 8, _entries[_sel].name, TextAlign.Center);
        bool de = _app.Assets.Language == Formats.TextResource.Language.German;
        var click = PadBindings.Name(PadBindings.Get(PadAction.Click));
        var back = PadBindings.Name(PadBindings.Get(PadAction.Back));
        kit.SmallGrey?.Draw(s, cx, cy + 10, de
            ? $"{click}: hinlaufen   {back}: zurueck"
            : $"{click}: run there   {back}: back", TextAlign.Center);
    }
    /// <summary>
    /// Names over 15 characters are cut to 14 plus a dot, so a 20-character name becomes 15.
    /// </summary>
    private static string Short(string t) => t.Length > 15 ? t.Substring(0, 14) + "." : t;
}
