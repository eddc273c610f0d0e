using System;
using UnityEngine;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI.Menus
{
    /// <summary>
    /// A modal overlay held by <see cref="MenuHost"/>. The local position passed to Update/Draw
    /// is relative to the menu's top-left on the virtual screen.
    /// </summary>
    public abstract class PopupMenu
    {
        public MenuHost Host { get; internal set; }
        protected GameApp App => Host.App;
        protected UiKit Kit => App.Ui.Kit;
        protected GameAssets Assets => App.Assets;

        /// <summary>The panel art behind the menu, used for the zoom animation. Null for menus
        /// drawn straight into the game view.</summary>
        public virtual Texture Background => null;

        /// <summary>A fixed place on the game view instead of the centre.</summary>
        public virtual Vector2Int? FixedPos => null;

        /// <summary>Top-left corner on screen, for converting global mouse position to local.</summary>
        public Vector2Int ScreenPos { get; internal set; }

        public virtual void OnOpen() { }
        public abstract int Type { get; }
        public abstract Vector2Int Size { get; }

        /// <summary>
        /// Defaults to -1.
        /// </summary>
        public int ReEntry = -1;
        public virtual void Update(InputState input, Vector2Int local) { }
        public abstract void Draw(Screen2D s, int x, int y, Vector2Int local);

        /// <summary>A right click closes the box, except where a menu gives it a meaning.</summary>
        public virtual void OnRightClick() { Close(); }

        /// <summary>First look at the keyboard: true ends the frame's menu handling.</summary>
        public virtual bool OnKey(InputState input) { return false; }

        public virtual void OnClosed() { }

        public System.Action Closed;

        public void Close() => Host?.Close(this);

        /// <summary>
        /// Bounds are inclusive and relative to the menu; the pad target is registered even when
        /// the pointer is elsewhere.
        /// </summary>
        protected bool Hot(Vector2Int l, int x1, int y1, int x2, int y2, int tooltip = 0, CursorLook look = CursorLook.Hot)
        {
            PadTarget(x1, y1, x2, y2);
            if (l.x < x1 || l.x > x2 || l.y < y1 || l.y > y2) return false;
            App.Ui.Cursor = look;
            if (tooltip != 0) App.Ui.Tooltip.Set(tooltip);
            return true;
        }

        /// <summary>
        /// Converts the inclusive local corners to a screen rect whose width and height are each
        /// one larger.
        /// </summary>
        protected void PadTarget(int x1, int y1, int x2, int y2)
            => App.Ui.Targets.Add(new UnityEngine.RectInt(ScreenPos.x + x1, ScreenPos.y + y1,
                x2 - x1 + 1, y2 - y1 + 1));

        protected string Std(string group, int id) => Assets.StdText.Get(group, id) ?? "";

        protected static void HoverBand(Screen2D s, RectInt r) => s.FillRect(r, new Color32(32, 255, 100, 70));

        protected void Paper() => App.Audio.Play("SOUND/paper.raw");
    }
}
