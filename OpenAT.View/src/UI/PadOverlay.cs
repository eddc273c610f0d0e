using System;
using System.Collections.Generic;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;

namespace OpenAT.View.UI
{
    /// <summary>
    /// The gamepad picture in a screen corner, 200 by 152: sprites from the
    /// "PadOverlay" resources, each button's sprite drawn while it is held,
    /// the stick caps leaning with the sticks, a gauge per trigger, the
    /// stick deflections in percent and a label under the pad.
    /// </summary>
    public static class PadOverlay
    {
        private const int FrameW = 200, FrameH = 124, Top = 16, Bottom = 12;
        public const int W = 200, H = 152;
        private const float CapTravel = 5f;

        // Trigger gauge colours: back, dark edge, fill.
        private static readonly Color32 GaugeBack = new Color32(20, 22, 28, 255);
        private static readonly Color32 GaugeEdge = new Color32(6, 6, 9, 255);

        private sealed class Sprite
        {
            public Texture2D Tex;

            public RectInt Rect;

            public Sprite() { }
        }

        static readonly Color32 GaugeFill = new Color32(124, 178, 232, 255);

        // The light bar's tint: dimmed when the pad does not drive the
        // cursor or no pad is there.
        static readonly Color32 BarOff = new Color32(90, 94, 104, 255);

        static readonly Color32 BarOn = new Color32(70, 140, 255, 255);

        /// <summary>Sprites by name, listed in "PadOverlay/index" one per
        /// line as name, x, y, width and height; each name is also the PNG
        /// resource the sprite loads from.</summary>
        private static Dictionary<string, Sprite> Sprites
        {
            get
            {
                // Loaded once and kept for the life of the process.
                if (_sprites != null) return _sprites;
                _sprites = new Dictionary<string, Sprite>();
                var asset = Resources.Load<TextAsset>("PadOverlay/index");
                // With no index, the empty dictionary is cached and never reloaded. Draw then
                // shows nothing.
                if (asset == null) return _sprites;
                foreach (string line in asset.text.Split('\n'))
                {
                    string[] f = line.Trim().Split(' ');
                    // Lines with fewer than five fields are skipped, including blank ones. A field
                    // that fails to parse throws instead.
                    if (f.Length < 5) continue;
                    var png = Resources.Load<TextAsset>("PadOverlay/" + f[0]);
                    if (png == null) continue;
                    // Starts 2 by 2 and LoadImage resizes it to the PNG. Point filtering keeps the
                    // pixel art sharp when scaled.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "pad " + f[0] };
                    ImageConversion.LoadImage(t, png.bytes);
                    // The PNG rows come in bottom first, and the sprite rects in the index count
                    // from the top. The flip lines them up.
                    FlipRows(t);
                    _sprites[f[0]] = new Sprite { Tex = t, Rect = new RectInt(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), int.Parse(f[4])) };
                }
                return _sprites;
            }
        }

        private static Dictionary<string, PadOverlay.Sprite> _sprites;

        /// <summary>Trigger gauge: a bar 3 pixels high, 7 above the
        /// shoulder's sprite and as wide as it, filled from the outer
        /// side, with the percentage beside it.</summary>
        private static void Gauge(Screen2D s, Dictionary<string, PadOverlay.Sprite> sp, string shoulder, float v, float ox, float oy, float k, bool fromRight)
        {
            if (!sp.TryGetValue(shoulder, out var sh)) return;
            // The gauge sits 7 sprite pixels above the shoulder sprite, and every offset is scaled
            // by k.
            float x = ox + sh.Rect.x * k, y = oy + (sh.Rect.y - 7) * k;
            float w = sh.Rect.width * k, tk = 3 * k;
            // The edge is one scaled pixel wider on each side than the gauge.
            s.FillRect(new UnityEngine.Rect(x - k, y - k, w + 2 * k, tk + 2 * k), GaugeEdge);
            s.FillRect(new UnityEngine.Rect(x, y, w, tk), GaugeBack);
            // The fill is rounded to whole sprite pixels before scaling, so it grows in steps of
            // k.
            float f = Mathf.Round(Mathf.Clamp01(v) * sh.Rect.width) * k;
            s.FillRect(new UnityEngine.Rect(fromRight ? x + w - f : x, y, f, tk), GaugeFill);
            // The percentage sits 3 scaled pixels outside the gauge, on its outer side.
            Print(s, Pct(v), fromRight ? x - 3 * k : x + w + 3 * k, y - 3 * k, fromRight ? TextAlign.Right : TextAlign.Left);
        }

        /// <summary>Stick deflection in percent, centred under the
        /// cap.</summary>
        private static void Percent(Screen2D s, Dictionary<string, PadOverlay.Sprite> sp, string cap, float v, float ox, float oy, float k)
        {
            if (!sp.TryGetValue(cap, out var c)) return;
            Print(s, Pct(v), ox + (c.Rect.x + c.Rect.width / 2f) * k, oy + (c.Rect.yMax + 5) * k, TextAlign.Center);
        }

        private static string Pct(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 100).ToString() + "%";

        /// <summary>A note right aligned 4 pixels inside
        /// <paramref name="right"/>.</summary>
        private static void Label(Screen2D s, string text, float right, float y)
        {
            Print(s, text, right - 4, y, TextAlign.Right);
        }

        private static void Print(Screen2D s, string text, float x, float y, TextAlign align)
        {
            // Without the UI font loaded, no text is drawn.
            var f = GameApp.Instance?.Ui?.Kit?.SmallGrey;
            if (f == null) return;
            f.Draw(s, Mathf.RoundToInt(x), Mathf.RoundToInt(y), text, align);
        }

        public static void Draw(Screen2D s, bool padDrives, string corner, float scale, string label)
        {
            var sp = Sprites;
            if (!sp.ContainsKey("base")) return; // no art loaded: nothing to show
            float k = scale, width = W * k, height = H * k, m = 6f;
            float ox = corner == "tl" || corner == "bl" ? m : s.Width - width - m;
            // Top * k moves the picture down below its top margin. In a bottom corner, the 40
            // pixels of hint bar are also left clear.
            float oy = (corner == "tl" || corner == "tr" ? m : s.Height - 40 - height - m) + Top * k; // 40 = hint bar height
            Gamepad pad = Gamepad.current;
            DrawSprite("base");
            DrawSprite("lightbar", tint: padDrives && pad != null ? BarOn : BarOff);
            float gy = oy + 125 * k;
            // Without a pad only the base and a dimmed light bar are shown.
            if (pad == null) { Label(s, "no gamepad", ox + width, gy); return; }
            DpadControl dpad = pad.dpad;
            if (dpad.up.isPressed)
                DrawSprite("dup");
            if (dpad.down.isPressed)
                DrawSprite("ddown");
            if (dpad.left.isPressed)
                DrawSprite("dleft");
            if (dpad.right.isPressed)
                DrawSprite("dright");
            if (pad.buttonNorth.isPressed)
                DrawSprite("triangle");
            if (pad.buttonEast.isPressed)
                DrawSprite("circle");
            if (pad.buttonSouth.isPressed)
                DrawSprite("cross");
            if (pad.buttonWest.isPressed)
                DrawSprite("square");
            if (pad.leftShoulder.isPressed)
                DrawSprite("l1");
            if (pad.rightShoulder.isPressed)
                DrawSprite("r1");
            if (pad.selectButton.isPressed)
                DrawSprite("share");
            if (pad.startButton.isPressed)
                DrawSprite("options");
            if (pad is DualShockGamepad dualshock && dualshock.touchpadButton.isPressed)
                DrawSprite("touchpad");
            // Only a DualShock 4 pad has a PS button to show.
            if (pad is DualShock4GamepadHID dualshock4 && dualshock4.playStationButton.isPressed)
                DrawSprite("ps");
            Vector2 left = pad.leftStick.ReadValue(), right = pad.rightStick.ReadValue();
            // The cap moves up to CapTravel pixels. Stick y points up while the screen y points
            // down, hence the sign.
            DrawSprite(pad.leftStickButton.isPressed ? "lcap_p" : "lcap", Mathf.Round(left.x * CapTravel), Mathf.Round(-left.y * CapTravel));
            DrawSprite(pad.rightStickButton.isPressed ? "rcap_p" : "rcap", Mathf.Round(right.x * CapTravel), Mathf.Round(-right.y * CapTravel));
            Gauge(s, sp, "l1", pad.leftTrigger.ReadValue(), ox, oy, k, false);
            Gauge(s, sp, "r1", pad.rightTrigger.ReadValue(), ox, oy, k, true);
            // Magnitude, clamped to 100%. A full diagonal deflection can exceed 1.
            Percent(s, sp, "lcap", left.magnitude, ox, oy, k);
            Percent(s, sp, "rcap", right.magnitude, ox, oy, k);
            Label(s, label, ox + width, gy);

            // A sprite at its place in the picture, moved by dx/dy and
            // painted with the tint where one is given.
            void DrawSprite(string name, float dx = 0f, float dy = 0f, Color32? tint = null)
            {
                if (!sp.TryGetValue(name, out var spr)) return;
                s.DrawScaled(
                    spr.Tex,
                    new Rect(ox + (spr.Rect.x + dx) * k, oy + (spr.Rect.y + dy) * k, spr.Rect.width * k, spr.Rect.height * k),
                    new Rect(0, 0, spr.Tex.width, spr.Tex.height),
                    tint ?? new Color32(255, 255, 255, 255),
                    false);
            }
        }

        /// <summary>Flips the texture's rows top to bottom.</summary>
        private static void FlipRows(Texture2D t)
        {
            Color32[] a = t.GetPixels32();
            int w = t.width, h = t.height;
            var b = new Color32[a.Length];
            for (int y = 0; y < h; y++)
                Array.Copy(a, y * w, b, (h - 1 - y) * w, w);
            t.SetPixels32(b);
            // The second argument makes the texture unreadable after upload, so its pixels cannot
            // be read back.
            t.Apply(false, true);
        }
    }
}
