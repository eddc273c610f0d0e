using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Rooms.Telescope
{
    /// <summary>Base for the telescope views.</summary>
    /// <remarks>
    /// Entering a view uses the telescope and plays a coin sound.
    ///
    /// The panorama views let the player sweep the scene behind the viewport.
    /// While the cursor rests on an edge strip, the viewport speeds up by two pixels
    /// per step towards that side. The speed peaks at 44 while the button is held
    /// and at 14 otherwise, and each edge strip's cursor shows the scroll direction.
    /// </remarks>
    public abstract class TelescopeRoom : RoomScreen
    {
        /// <summary>
        /// Set to 1 on the first panorama visit; while it is 0 the scroll arrows blink on entry.
        /// </summary>
        public const string PrefFirstUse = "OpenAT.TelescopeUsed";

        /// <summary>
        /// Key into the player's Extensions, so the viewport offset stays with the local player
        /// rather than with this room.
        /// </summary>
        private const string ViewKey = "openat.telescopeX";
        /// <summary>Time between two scroll steps.</summary>
        private const float Tick = 0.05f;
        /// <summary>
        /// Hotspot ids of the left and right edge strips.
        /// </summary>
        private const int ScrollLeft = 6010, ScrollRight = 6011;

        /// <summary>Graphics library of the room.</summary>
        protected abstract string Lib { get; }

        /// <summary>
        /// False for the static views, which skip edge scrolling, the scene glide and the eyepiece.
        /// </summary>
        protected virtual bool Panorama => false;

        protected World? W => App.Session?.World;
        protected Player? P => App.Session?.Local;

        /// <summary>Horizontal offset of the viewport into the scene strip.</summary>
        protected int ViewX
        {
            // Reads 0 when there is no local player or no stored int under the key.
            get
                => P is { } p && p.Extensions.TryGetValue(ViewKey, out object? v) && v is int i ? i : 0;
            set
            {
                // Clamped to 0..CanvasWidth, so the strip holds twice the canvas width; writes are
                // dropped when there is no local player.
                if (P is { } p) p.Extensions[ViewKey] = Mathf.Clamp(value, 0, CanvasWidth);
            }
        }

        private float _blinkUntil;

        protected override void OnRoomEnter()
        {
            if (W is { } w && P is { } p)
                w.Execute(new UseTelescopeCommand(p.Index));

            App.Audio.Play("SOUND/coin.raw");

            // on the telescope's first use the scroll arrows blink for five seconds
            if (Panorama && PlayerPrefs.GetInt(PrefFirstUse, 0) == 0)
            {
                PlayerPrefs.SetInt(PrefFirstUse, 1);
                _blinkUntil = Time.unscaledTime + 5f;
            }
        }


        private int _zone;
        private int _speed;
        /// <summary>
        /// Starts well in the past so no zone counts as held before the first edge hit.
        /// </summary>
        private int _zoneFrame = -10;

        protected override void Hotspots(InputState input)
        {
            if (Panorama)
            {
                // the strip drags itself while the cursor stays on the screen edge;
                // the zone latches for two frames so a single missed probe cannot
                // stop the movement.
                int local = input.Mouse.x - RX;
                int view = ViewX;
                // The left strip is offered only while the view can still move left, so the cursor
                // there shows no scroll arrow at the left end.
                if (local <= 10 && view > 0 && Hot(0, 0, 10, 439, ScrollLeft, 0, CursorLook.Left))
                { _zone = -1; _zoneFrame = Time.frameCount; }
                if (local >= 630 && view < CanvasWidth && Hot(630, 0, 639, 439, ScrollRight, 0, CursorLook.Right))
                { _zone = 1; _zoneFrame = Time.frameCount; }
            }
            // The eight overlapping rectangles step the exit area around each corner, following
            // the round eyepiece.
            Exit(0, 0, 100, 50);
            Exit(0, 0, 50, 100);
            Exit(0, 390, 100, CanvasHeight);
            Exit(0, 340, 50, CanvasHeight);
            Exit(590, 0, CanvasWidth, 100);
            Exit(540, 0, CanvasWidth, 50);
            Exit(590, 340, CanvasWidth, CanvasHeight);
            Exit(540, 390, CanvasWidth, CanvasHeight);
        }

        private float _acc;

        public override void Animate(float dt)
        {
            if (!Panorama)
                return;
            // Capping dt at 0.25 s bounds catch-up after a stall to five steps, so the view cannot
            // jump far.
            _acc += Mathf.Min(dt, 0.25f);
            while (_acc >= Tick)
            {
                _acc -= Tick;
                // Without a fresh edge hit, the speed decays by four per step until it
                // stops. A reversed zone first brakes the old direction.
                bool held = Time.frameCount - _zoneFrame <= 1 && !IsDialogOpen && !Menus.IsOpen;
                bool button = App.InputNow.LeftHeld;
                int target = held ? _zone : 0;
                int cap = button ? 44 : 14;
                // Current speed when it already runs towards the target, else 0, so a reversal
                // falls to the braking branch.
                int current = System.Math.Sign(_speed) == target ? System.Math.Abs(_speed) : 0;
                // At or below the cap the speed grows by 2, e.g. 12 -> 14 then held at 14; above
                // it, after the button is released at 44, it decays by 4 to the cap.
                if (target != 0 && current <= cap)
                    _speed = Mathf.Clamp(target * System.Math.Min(cap, current + 2), -66, 66);
                else if (_speed > 0) _speed = System.Math.Max(0, _speed - 4);
                else if (_speed < 0) _speed = System.Math.Min(0, _speed + 4);
                if (_speed != 0)
                {
                    // the glide stops dead at either end of the strip
                    int x = ViewX + _speed;
                    // Zeroing before the store means the clamped write leaves the view at the end
                    // with no residual motion.
                    if (x <= 0 || x >= CanvasWidth) _speed = 0;
                    ViewX = x;
                }
            }
        }

        /// <summary>Draws the panorama scene at the given horizontal offset.</summary>
        protected virtual void DrawScene(Render.Screen2D s, int ox) { }

        /// <summary>For the panorama views: the scene and the eyepiece; the other views draw nothing here.</summary>
        protected override void DrawRoom(Render.Screen2D s)
        {
            if (!Panorama)
                return;
            DrawScene(s, RX - ViewX);
            DrawEyepiece(s);
        }

        public override void Draw(Render.Screen2D s)
        {
            if (!Panorama)
            {
                base.Draw(s);
                return;
            }
            // The panorama views: the scene slides over a black backdrop, the margins
            // beside the viewport are shaded, and the eyepiece covers the viewport.
            int rx = RX;
            // The black fill under the scene keeps any uncovered area dark.
            s.FillRect(new RectInt(0, 0, s.Width, CanvasHeight), Color.black);
            s.PushClip(new RectInt(0, 0, s.Width, CanvasHeight));
            DrawScene(s, rx - ViewX);
            s.PopClip();
            // Shading happens only when the canvas is inset and the screen has margins.
            if (rx > 0)
            {
                var shade = new Color32(0, 0, 0, 170);
                s.FillRect(new RectInt(0, 0, rx, CanvasHeight), shade);
                // Right margin spans from the viewport's right edge to the screen edge.
                s.FillRect(new RectInt(rx + CanvasWidth, 0, s.Width - rx - CanvasWidth, CanvasHeight), shade);
            }
            // Clipping keeps the eyepiece art from spilling into the shaded margins.
            s.PushClip(new RectInt(rx, 0, CanvasWidth, CanvasHeight));
            DrawEyepiece(s);
            s.PopClip();
            Dialog.Draw(s);
            if (ShowsStatusBar)
                Bar.Draw(s, this, App.InputNow);
            Menus.Draw(s, App.InputNow);
            App.Advisors.Draw(s, CanvasX);
            DrawOverlay(s);
        }

        /// <summary>The shaded eyepiece ring and the black corners of the viewing portal.</summary>
        private void DrawEyepiece(Render.Screen2D s)
        {
            int rx = RX;
            void Ring(string n, int px, int py)
            {
                var t = Shade(n);
                if (t != null) s.Draw(t, rx + px, py);
            }
            void Mask(string n, int px, int py)
            {
                var b = Assets.Bitmap(Lib, n);
                if (b != null) s.FillRect(new RectInt(rx + px, py, b.Width, b.Height), Color.black);
            }
            // The ring goes first, and the black squares then paint over its outer ends.
            Ring("ATOP", 108, 0); Ring("ABOTTOM", 108, 411);
            Ring("AL1", 39, 30); Ring("AL2", 0, 95); Ring("AL3", 39, 346);
            Ring("AR1", 513, 30); Ring("AR2", 589, 94); Ring("AR3", 515, 346);
            Mask("O1", 532, 0); Mask("O1", 532, 410); Mask("O1", 0, 0); Mask("O1", 0, 410);
            Mask("O2", 601, 30); Mask("O2", 601, 346); Mask("O2", 0, 30); Mask("O2", 0, 346);
            // Blinks at 1 Hz: visible for the first half of each second.
            if (Time.unscaledTime < _blinkUntil && ((int)(Time.unscaledTime * 2f) & 1) == 0)
            {
                var l = Assets.Texture("gli/glbasis.gli", "CURSORL");
                var r = Assets.Texture("gli/glbasis.gli", "CURSORR");
                s.Draw(l, rx, 220);
                s.Draw(r, rx + CanvasWidth - r.width, 220);
            }
        }

        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _shades = new();

        /// <summary>
        /// Shade mask of a layer: black, opaque on empty pixels, with alpha falling in nine
        /// levels as the pixel brightens. Cached per library and layer name.
        /// </summary>
        private Texture2D? Shade(string name)
        {
            string key = Lib + ":" + name;
            // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
            if (_shades.TryGetValue(key, out var tex) && tex != null) return tex;
            var b = Assets.Bitmap(Lib, name);
            if (b == null) return null;
            var px = new Color32[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    ushort v = b.Pixels[y * b.Width + x];
                    // Takes one 8-bit channel of the converted pixel as brightness.
                    int lum = (int)Bitmap16.ToRgba32(v) >> 16 & 0xff;
                    // Level 0..8 from lum*31/255 rounded and capped at 8: lum 0 -> 0, lum 66 -> 8;
                    // pixel value 0 is always level 0, fully opaque.
                    int level = v == 0 ? 0 : System.Math.Min(8, (lum * 31 + 127) / 255);
                    // Alpha falls in eighths: level 0 -> 255, level 4 -> 127, level 8 -> 0.
                    px[y * b.Width + x] = new Color32(0, 0, 0, (byte)((8 - level) * 255 / 8));
                }
            tex = new Texture2D(b.Width, b.Height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "shade-" + name
            };
            tex.SetPixels32(px);
            tex.Apply(false, false);
            _shades[key] = tex;
            return tex;
        }

        protected Texture2D? Tex(string name)
            => Assets.Has(Lib, name) ? Assets.Texture(Lib, name) : null;

        protected void DrawTex(Render.Screen2D s, string name, int x, int y)
        {
            var t = Tex(name);
            if (t != null) s.Draw(t, x, y);
        }
    }
}
