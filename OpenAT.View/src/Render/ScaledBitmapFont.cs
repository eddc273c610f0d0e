/*
 * Draws McfFont text at a fractional scale from a Scale3x-smoothed copy of the glyph strip. That
 * copy is built from the font's raw RGBA data once per BitmapFont and kept in a static dictionary.
 * Widths and line heights are scaled in floats and rounded up. Draw turns a logical pen into
 * device pixels through Screen2D and emits one textured quad per glyph. DrawBlock wraps text into
 * a box and hands each line to Draw with the requested alignment.
 */
using System.Collections.Generic;
using OpenAT.Formats;
using UnityEngine;

namespace OpenAT.View.Render
{
    // A BitmapFont drawn at a fractional scale: the glyph strip is smoothed
    // once by PixelArtScaler and cached per source font, the pen advances by
    // advance*scale and glyphs are drawn as device-space quads.
    public sealed class ScaledBitmapFont : IFont
    {
        /// <summary>
        /// Shared by every scale of the same font, so one smoothed texture serves all
        /// ScaledBitmapFonts that wrap a given BitmapFont; entries are never removed.
        /// </summary>
        static readonly Dictionary<BitmapFont, Texture2D> Smooth = new Dictionary<BitmapFont, Texture2D>();

        readonly BitmapFont _src;
        readonly float _scale;

        public ScaledBitmapFont(BitmapFont src, float scale) { _src = src; _scale = scale; }
        McfFont F => _src.Font;
        /// <summary>
        /// Rounded up so a scaled line never reserves less than its glyphs: a 10-pixel cell gives
        /// 15 at scale 1.5 and 13 at 1.25.
        /// </summary>
        public int LineHeight => Mathf.CeilToInt(F.CellHeight * _scale);
        public int BlockLineHeight => Mathf.CeilToInt(_src.BlockLineHeight * _scale);

        Texture2D Texture
        {
            get
            {
                if (Smooth.TryGetValue(_src, out var cached) && cached != null) return cached;
                // Pixels come from the McfFont, because the BitmapFont texture was made
                // non-readable on upload.
                var rgba = F.ToRgbaStrip(out int w, out int h);
                var px = new Color32[w * h];
                // Repacks each group of four bytes in strip order into a Color32 for
                // PixelArtScaler.Build.
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
                return Smooth[_src] = PixelArtScaler.Build(px, w, h, "font");
            }
        }

        static bool IsBreak(char c) => c == '\n' || c == 'µ';
        float Adv(char c) => F.Advance(c) * _scale;

        float MeasureF(string s)
        {
            float w = 0, wMax = 0;
            foreach (char c in s)
                if (IsBreak(c)) { wMax = Mathf.Max(wMax, w); w = 0; }
                else w += Adv(c);
            return Mathf.Max(wMax, w);
        }

        public int Measure(string s) => string.IsNullOrEmpty(s) ? 0 : Mathf.CeilToInt(MeasureF(s));
        public int Draw(Screen2D s, int x, int y, string text, TextAlign align = TextAlign.Left) =>
            Draw(s, x, y, text, Color.white, align);

        public int Draw(Screen2D s, int x, int y, string text, Color32 tint, TextAlign align = TextAlign.Left)
        {
            if (string.IsNullOrEmpty(text)) return x;
            float wFull = MeasureF(text);
            float pen = x;
            // Alignment uses the unrounded float width, so centring isn't thrown off by rounding
            // each glyph.
            if (align != TextAlign.Left) pen -= align == TextAlign.Center ? wFull / 2 : wFull;

            var tex = Texture;
            const int S = PixelArtScaler.Factor;
            float u = 1f / tex.width, v = 1f / tex.height;
            // db is one scaled cell in device pixels; its width and height fix the size of every
            // glyph quad.
            var db = s.ToDevice(new Rect(0, 0, F.CellWidth * _scale, F.CellHeight * _scale));
            // Snap the pen to whole device pixels so a glyph doesn't straddle a texel.
            var p0 = s.ToDevice(new Rect(pen, y, 0, 0)).position;
            float cx = 0, cy = 0;
            // Device pixels per logical pixel, used to turn scaled advances into device units.
            float x0 = db.width / (F.CellWidth * _scale);
            // Line pitch in device pixels, rounded so every line starts on a whole device row.
            float pitch = Mathf.Round(_src.BlockLineHeight * _scale * db.height / (F.CellHeight * _scale));
            foreach (char c in text)
            {
                if (IsBreak(c)) { cx = 0; cy += pitch; continue; }
                int b = TextEncoding.ToByte(c);
                int cell = b == 32 ? -1 : F.GlyphCell(b);
                if (cell >= 0)
                {
                    // cx keeps the unrounded sum of advances and only the final x is rounded, so
                    // spacing doesn't drift across a line.
                    var br = new Rect(Mathf.Round(p0.x + cx), Mathf.Round(p0.y) + cy, db.width, db.height);
                    // UVs cover the glyph's tripled cell in the smoothed strip, inset half a texel
                    // on every side so bilinear sampling doesn't pick up the neighbouring cell.
                    float l = (0f + 0.5f) * u, r = (F.CellWidth * S - 0.5f) * u;
                    float t = (cell * F.CellHeight * S + 0.5f) * v, bt = ((cell + 1) * F.CellHeight * S - 0.5f) * v;
                    s.DrawDeviceQuad(tex, br, new Vector2(l, t), new Vector2(r, t), new Vector2(r, bt), new Vector2(l, bt), tint);
                }
                cx += F.Advance(b) * _scale * x0;
            }
            // Returns the logical right edge of the widest line (aligned start plus full width),
            // rounded up, not the pen after the last glyph.
            return Mathf.CeilToInt(pen + wFull);
        }

        public int DrawBlock(Screen2D s, RectInt box, string text, Color32 tint, TextAlign align = TextAlign.Left, bool measureOnly = false)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            float lineH = _src.BlockLineHeight * _scale;
            int lines = 0, start = 0;
            while (start < text.Length)
            {
                int i = start, lastSpace = -1;
                float w = 0; bool forced = false;
                for (; i < text.Length; i++)
                {
                    char c = text[i];
                    if (IsBreak(c)) { forced = true; break; }
                    float adv = Adv(c);
                    // i > start lets the first character through even if it alone is wider than
                    // the box.
                    if (w + adv > box.width && i > start) break;
                    if (c == ' ') lastSpace = i;
                    w += adv;
                }
                int end = i;
                // Wraps back to the last space only if one appeared after the line start;
                // otherwise the line breaks mid-word at i. A forced break skips its break
                // character.
                if (!forced && i < text.Length && lastSpace > start) { end = lastSpace; i = lastSpace + 1; }
                else if (forced) i++;
                // Each line's top comes from the float pitch times the line index, rounded, so
                // rounding error doesn't build up over many lines.
                int yy = box.y + Mathf.RoundToInt(lines * lineH);
                // One pixel of slack at the bottom keeps a line whose rounded top lands just
                // inside the box.
                if (!measureOnly && yy + LineHeight <= box.yMax + 1)
                {
                    // Trailing spaces are trimmed so centred and right-aligned lines are measured
                    // by their visible glyphs only.
                    var line = text.Substring(start, end - start).TrimEnd();
                    // The anchor is the box's centre or right edge; Draw then applies the
                    // alignment itself.
                    int xx = align == TextAlign.Center ? box.x + box.width / 2
                        : align == TextAlign.Right ? box.xMax : box.x;
                    Draw(s, xx, yy, line, tint, align);
                }
                start = i;
                lines++;
            }
            // The height counts every line, drawn or clipped; a trailing break adds no extra line
            // because the loop stops once start reaches the end.
            return Mathf.CeilToInt(lines * lineH);
        }
    }
}
