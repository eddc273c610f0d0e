/*
 * Keeps a single modal popup menu on screen, places it centred in a 640×440 area shifted by the
 * canvas offset, and runs its zoom-in and zoom-out animation. Open and Close swap Current and fire
 * the menu's callbacks. Update routes each frame's input to the Calculator when it is open,
 * otherwise to the menu, and consumes what it handles. Animate advances the shared _zoom once per
 * frame. Draw paints the menu at full size or, while zooming, only its Background, scaled on the
 * way between the click point and the menu's place.
 */
using System;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI.Menus
{
    /// <summary>Holds at most one open <see cref="PopupMenu"/> as an overlay.
    /// While one is open nothing else receives mouse input.</summary>
    public sealed class MenuHost
    {
        public PopupMenu Current { get; private set; }
        public readonly GameApp App;
        public readonly Calculator Calculator = new Calculator();
        readonly Func<int> _canvasX;
        Vector2 _from;
        /// <summary>
        /// Animation progress from 0 to 100; at 100 the menu is drawn normally.
        /// </summary>
        float _zoom = 100;
        float _minZoom = 1;
        PopupMenu _closing;
        Vector2Int _closingPos;
        int _animatedFrame = -1;
        public event Action<PopupMenu> MenuClosed;

        public MenuHost(GameApp app, Func<int> canvasX)
        {
            App = app;
            _canvasX = canvasX;
            Calculator.App = app;
        }

        public bool IsOpen => Current != null;

        /// <summary>zoomFrom: the click's logical position, so the menu zooms out of it.</summary>
        public void Open(PopupMenu menu, Vector2Int? zoomFrom = null, float minZoom = 1, bool screenOrigin = false)
        {
            // Replacing an open menu skips the closing animation and the Closed and MenuClosed
            // events; only OnClosed runs.
            if (Current != null) CloseSilently();
            App.Audio.StopVoice();    // opening a menu stops the running voice
            menu.Host = this;
            Current = menu;
            _closing = null;
            // Without a click position the menu opens at full size.
            _minZoom = zoomFrom.HasValue ? minZoom : 1f;
            var from = zoomFrom ?? Vector2Int.zero;
            // With screenOrigin, zoomFrom is already a screen position; otherwise it is shifted
            // right by the canvas offset, like the menu itself.
            _from = screenOrigin ? (Vector2)from : new Vector2(from.x + _canvasX(), from.y);
            // With a minimum scale below 1 the menu starts at zoom 0 and grows; otherwise it
            // appears at once.
            _zoom = _minZoom >= 1 ? 100 : 0;
            Place(menu);
            menu.OnOpen();
        }

        void Place(PopupMenu m)
        {
            // Example: a 400×300 menu without FixedPos lands at (120, 70) before the canvas offset
            // is added.
            var p = m.FixedPos ?? new Vector2Int((640 - m.Size.x) / 2, (440 - m.Size.y) / 2);
            m.ScreenPos = new Vector2Int(p.x + _canvasX(), p.y);
        }

        public void Close(PopupMenu m)
        {
            if (m == null || m != Current) return;
            Calculator.Cancel();
            Current = null;
            // Current is cleared before the callbacks run. A menu opened from OnClosed or Closed
            // therefore finds nothing open, and its Open resets _closing, which cuts the shrink
            // animation short.
            _closing = _minZoom < 1 ? m : null;
            _closingPos = m.ScreenPos;
            m.OnClosed();
            m.Closed?.Invoke();
            MenuClosed?.Invoke(m);
        }

        void CloseSilently()
        {
            PopupMenu m = Current;
            Current = null;
            Calculator.Cancel();
            if (m == null) return;
            m.OnClosed();
        }

        /// <summary>Routes mouse to the open menu. Returns true if something is open (input consumed).</summary>
        public bool Update(InputState input, float dt)
        {
            // the zooms advance each frame, whatever this one's input does
            Animate(dt);
            if (Current == null) return false;
            // The menu is placed again each frame so it follows the current canvas offset.
            Place(Current);
            if (Calculator.IsOpen)
            {
                App.Ui.Targets.ModalKey = Calculator;
                Calculator.Update(input);
                // While the Calculator is open it alone gets input: a right click cancels it, and
                // all input is consumed.
                if (input.RightDown) { Calculator.Cancel(); input.Consume(); }
                input.Consume();
                return true;
            }
            Vector2Int local = input.Mouse - Current.ScreenPos;
            App.Ui.Targets.ModalKey = Current;
            // A menu that handles the key returns here, before the left click below is consumed.
            if (Current.OnKey(input)) return true;
            // m is kept because Update may close or replace the menu. The right click goes only to
            // that same menu, and only when Update did not consume it.
            PopupMenu m = Current;
            m.Update(input, local);
            if (Current == m && input.RightDown && !input.Consumed) { m.OnRightClick(); input.Consume(); }
            // A left click never reaches what lies behind an open menu.
            if (input.LeftDown) input.Consume();
            return true;
        }

        /// <summary>The menus' zoom animations, advancing once per frame.</summary>
        public void Animate(float dt)
        {
            // The frame-count guard makes repeated calls within one frame advance the zoom only
            // once.
            if (_animatedFrame == Time.frameCount) return;
            _animatedFrame = Time.frameCount;
            // At 500 per second, a full zoom from 0 to 100 takes 0.2 seconds.
            const float rate = 500;
            if (Current != null && _zoom < 100) _zoom = Mathf.Min(100, _zoom + rate * dt);
            // Closing shrinks from whatever zoom was reached, and the closing menu is dropped at
            // 0.
            if (Current == null && _closing != null) { _zoom -= rate * dt; if (_zoom <= 0) _closing = null; }
        }

        public void Draw(Screen2D s, InputState input)
        {
            if (Current != null)
            {
                if (_zoom >= 100) Current.Draw(s, Current.ScreenPos.x, Current.ScreenPos.y, input.Mouse - Current.ScreenPos);
                else DrawZoomed(s, Current, Current.ScreenPos, _zoom / 100f);
                if (Calculator.IsOpen) Calculator.Draw(s);
            }
            else if (_closing != null && _zoom > 0) DrawZoomed(s, _closing, _closingPos, _zoom / 100f);
        }

        void DrawZoomed(Screen2D s, PopupMenu m, Vector2Int target, float z)
        {
            Texture tex = m.Background;
            // A menu without a Background is invisible while it zooms.
            if (tex == null) return;
            // Example: with _minZoom 0.17 and z 0.5 the scale is 0.585, so a 400×300 background is
            // drawn at 234×175.5, halfway between _from and its place. The last Open's _minZoom
            // also sets the closing scale.
            float zoom = Mathf.Lerp(_minZoom, 1, z);
            float x = Mathf.Lerp(_from.x, target.x, z);
            float y = Mathf.Lerp(_from.y, target.y, z);
            s.DrawScaled(tex, new Rect(x, y, m.Size.x * zoom, m.Size.y * zoom),
                new Rect(0, 0, tex.width, tex.height), Color.white);
        }
    }
}
