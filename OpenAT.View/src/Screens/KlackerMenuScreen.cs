/*
 * Lays out a menu as text on a character-grid board drawn over a full-screen background, and maps
 * mouse positions on that grid to click actions. OnEnter loads the board, hooks the klack sounds
 * and calls Refresh. Refresh clears the board and the row-to-action table, then lets the
 * subclass's Fill repopulate both through Item and Hotspot. Each Update advances the planes and
 * the board, registers the current hotspots as pad targets, sets the cursor look from the hotspot
 * under the mouse and runs that hotspot's action on a left click.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpenAT.View.Screens
{
    using OpenAT.View.Render;
    using OpenAT.View.UI;

    /// <summary>
    /// Shared grid-board menu layout: a `KlackerBoard` drawn over a full-screen background.  Subclasses fill rows and click handlers in `Fill`.
    /// </summary>
    public abstract class KlackerMenuScreen : GameScreen
    {
        protected const string Lib = "room/startup.gli";
        protected const int BoardX = 128, BoardY = 63;

        protected readonly KlackerBoard Board = new KlackerBoard();
        /// <summary>
        /// Maps a board row to its clickable column spans. Each span c0..c1 is inclusive, and a row
        /// may hold several, which Hit checks in insertion order.
        /// </summary>
        readonly Dictionary<int, List<(int c0, int c1, Action onClick, CursorLook look)>> _lineActions = new();

        public override void OnEnter()
        {
            Board.Load(Assets);
            // Extra sounds are layered on as n grows: an n of 30 plays Klack0 and Klack1, and an n
            // of 60 plays all three.
            Board.OnKlack = n =>
            {
                App.Audio.Play("SOUND/Klack0.raw", 0.5f);
                if (n > 20) App.Audio.Play("SOUND/Klack1.raw", 0.5f);
                if (n > 50) App.Audio.Play("SOUND/Klack2.raw", 0.5f);
            };
            Refresh();
        }

        protected abstract void Fill();

        /// <summary>
        /// The action table is cleared together with the board so that hotspots from an earlier
        /// layout do not survive a Fill that draws something different.
        /// </summary>
        protected void Refresh() { Board.Clear(); _lineActions.Clear(); Fill(); }
        protected void Warp() { Refresh(); Board.SettleNow(); }
        protected string T(int id) => Assets.StdText.GetOr("NewG", id, null);
        protected string Misc(int id) => Assets.StdText.GetOr("Misc", id, null);
        protected void Item(int row, int col, string text, Action onClick, bool enabled = true, int c0 = 0, int c1 = 23, CursorLook look = CursorLook.Hot)
        {
            Board.PrintAt(col, row, text);
            // A disabled item is still printed, but its row is marked disabled and it never gets a
            // hotspot, even when onClick is given.
            if (!enabled) Board.LineDisabled[row] = true;
            if (enabled && onClick != null) Hotspot(row, c0, c1, onClick, look);
        }
        protected void Hotspot(int row, int c0, int c1, Action onClick, CursorLook look = CursorLook.Hot)
        {
            if (!_lineActions.TryGetValue(row, out var l)) _lineActions[row] = l = new List<(int, int, Action, CursorLook)>();
            l.Add((c0, c1, onClick, look));
        }
        protected int HoverLine(InputState input)
        {
            int lx = input.Mouse.x - OX - BoardX, ly = input.Mouse.y - BoardY;
            if (lx < 0 || ly < 0 || lx >= 24 * 16) return -1;
            int line = ly / 22;
            return line >= 16 ? -1 : line;
        }
        /// <summary>
        /// This does no bounds check of its own; Hit only uses the column after HoverLine has
        /// accepted the point.
        /// </summary>
        protected int HoverColumn(InputState input) => (input.Mouse.x - OX - BoardX) / 16;
        (Action onClick, CursorLook look)? Hit(InputState input)
        {
            int line = HoverLine(input), col = HoverColumn(input);
            if (line < 0 || !_lineActions.TryGetValue(line, out var l)) return null;
            // When spans overlap, the first one added that contains the column wins.
            foreach (var (c0, c1, a, look) in l) if (col >= c0 && col <= c1) return (a, look);
            return null;
        }

        /// <summary>
        /// Identity key handed to the UI targets; NewPadPage swaps in a fresh object so the key
        /// differs.
        /// </summary>
        object _padPage = new object();
        protected void NewPadPage() => _padPage = new object();
        protected void AddPadTargets()
        {
            App.Ui.Targets.ScreenKey = _padPage;
            // Finds the topmost row that has a hotspot and, within it, the leftmost span start.
            // The home point is then set 32 pixels right of that span's left edge, at the row's
            // vertical middle.
            int first = int.MaxValue, firstC = 0;
            foreach (var kv in _lineActions)
            foreach (var a in kv.Value)
                if (kv.Key < first || kv.Key == first && a.c0 < firstC) { first = kv.Key; firstC = a.c0; }
            // Home lands on the first focusable row unless a home point is already set.
            if (first != int.MaxValue && !App.Ui.Targets.Home.HasValue)
                App.Ui.Targets.Home = new Vector2Int(OX + BoardX + firstC * 16 + 32, BoardY + first * 22 + 11);
            // Every span becomes one pad target rectangle in screen pixels, (c1 - c0 + 1) cells
            // wide and one row tall; this runs on every Update.
            foreach (var kv in _lineActions)
                foreach (var a in kv.Value)
                    App.Ui.Targets.Add(new RectInt(OX + BoardX + a.c0 * 16, BoardY + kv.Key * 22, (a.c1 - a.c0 + 1) * 16, 22));
        }

        /// <summary>Override to make the planes avoid a text cursor's Y rather than the mouse's.</summary>
        protected virtual int? TextCursorY => null;

        protected void PumpPlanes(InputState input, float dt) => KlackerPlanes.Update(input, dt, Screen.Width, TextCursorY ?? input.Mouse.y);
        protected void DrawPlanes(Screen2D s) => KlackerPlanes.Draw(s, Assets);

        public override void Update(InputState input, float dt)
        {
            PumpPlanes(input, dt);
            Board.Update(dt);
            AddPadTargets();
            var hit = Hit(input);
            if (hit.HasValue) App.Ui.Cursor = hit.Value.look;
            // The change sound plays on any left click, even when no hotspot is hit.
            if (input.LeftDown)
            {
                App.Audio.Play("SOUND/change.raw", 1f);
                hit?.onClick();
            }
            // Escape or a right click calls OnBack, which does nothing unless overridden.
            if (input.Escape || input.RightDown) OnBack();
        }

        protected virtual void OnBack() { }

        public override void Draw(Screen2D s)
        {
            // Drawn back to front, so the planes pass over the board text and the version label.
            WideFill.DrawCentered(s, Assets.Texture(Lib, "HAUPTMNU"), 0);
            Board.Draw(s, OX + BoardX, BoardY);
            if (ShowVersion) DrawVersion(s);
            DrawPlanes(s);
        }
        protected virtual bool ShowVersion => false;

        /// <summary>
        /// When SmallRed is null, no label is drawn.
        /// </summary>
        protected void DrawVersion(Screen2D s) =>
            App.Ui.Kit.SmallRed?.Draw(s, OX + 519, 429, "VERSION " + Application.version, TextAlign.Right);
    }
}
