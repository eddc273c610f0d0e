/*
 * Turns an McfFont's glyph strip into an RGBA32 texture once, then draws text from it one cell at
 * a time at the font's own pixel size. Measure adds up character advances line by line. Draw uses
 * that width to move the pen for centre or right alignment, then blits each glyph cell with a
 * tint. DrawBlock word-wraps into a box and hands each finished line to Draw. Both '\n' and 'µ'
 * end a line in all three.
 */
using System.Text;
using OpenAT.Formats;
using UnityEngine;

namespace OpenAT.View.Render
{
    // An McfFont's glyph strip as a point-sampled texture, drawn cell by cell.
    public sealed class BitmapFont : IFont
    {
        public readonly McfFont Font;
        public readonly Texture2D Texture;
        public int LineHeight => Font.CellHeight;
        /// <summary>
        /// Gap between broken or wrapped lines: cell height times the font's line spacing, rounded,
        /// so a 10-pixel cell at 1.2 gives 12.
        /// </summary>
        public int BlockLineHeight => Mathf.RoundToInt(Font.CellHeight * Font.LineSpace);

        public BitmapFont(McfFont font)
        {
            Font = font;
            var rgba = font.ToRgbaStrip(out int w, out int h);
            Texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Texture.LoadRawTextureData(rgba);
            // Uploading without mipmaps and marking the texture non-readable frees the CPU copy,
            // so ScaledBitmapFont rebuilds its pixels from the McfFont instead of reading this
            // texture back.
            Texture.Apply(false, true);
        }

        public int Measure(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // The widest line wins: for "ab\nc" with advances 6, 7 and 5, the first line reaches
            // 13, the second only 5, and 13 is returned.
            int w = 0, wMax = 0;
            foreach (char c in s)
                if (c == '\n' || c == 'µ') { wMax = Mathf.Max(wMax, w); w = 0; }
                else w += Font.Advance(c);
            return Mathf.Max(wMax, w);
        }

        public int Draw(Screen2D s, int x, int y, string text, Color32 tint, TextAlign align = TextAlign.Left)
        {
            if (string.IsNullOrEmpty(text)) return x;
            // Centre moves left by half the widest line (integer division) and right by all of it,
            // so x names the centre or right edge; every line of multi-line text shares that one
            // shift.
            if (align != TextAlign.Left) x -= align == TextAlign.Center ? Measure(text) / 2 : Measure(text);
            int x0 = x;
            foreach (char c in text)
            {
                int b = TextEncoding.ToByte(c);
                // A break sends the pen back to the aligned start column and down by
                // BlockLineHeight, not LineHeight.
                if (c == '\n' || c == 'µ') { x = x0; y += BlockLineHeight; continue; }
                // Byte 32 draws nothing, and neither does a negative cell, but both still advance
                // the pen.
                int cell = b == 32 ? -1 : Font.GlyphCell(b);
                if (cell >= 0)
                    s.Draw(Texture, x, y,
                        new RectInt(0, cell * Font.CellHeight, Font.CellWidth, Font.CellHeight), tint);
                x += Font.Advance(b);
            }
            // The pen x after the last character, which is the end of the last line.
            return x;
        }

        public int Draw(Screen2D s, int x, int y, string text, TextAlign align = TextAlign.Left) =>
            Draw(s, x, y, text, Color.white, align);

        // Word wrap by pixel advances; each line is drawn left-aligned at
        // the offset its alignment asks for.
        public int DrawBlock(Screen2D s, RectInt box, string text, Color32 tint,
            TextAlign align = TextAlign.Left, bool measureOnly = false)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int y = box.y, start = 0;
            var line = new StringBuilder();
            while (start <= text.Length)
            {
                line.Clear();
                int lineW = 0, lastSpace = -1, spaceW = 0, i = start;
                bool forced = false;
                for (; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\n' || c == 'µ') { forced = true; i++; break; }
                    int adv = Font.Advance(c);
                    // Overflow only counts once the line holds a character, so a glyph wider than
                    // the box still gets a line and the loop keeps moving.
                    if (lineW + adv > box.width && line.Length > 0)
                    {
                        // With no space seen yet, the line breaks mid-word at the overflowing
                        // character.
                        if (lastSpace < 0) break;
                        line.Length = lastSpace;
                        lineW = spaceW;
                        // Cuts back to the last space and drops it, restarting after it: "ab cd"
                        // overflowing at 'd' keeps "ab" and continues at 'c'.
                        i = start + lastSpace + 1;
                        break;
                    }
                    if (c == ' ') { lastSpace = line.Length; spaceW = lineW; }
                    line.Append(c);
                    lineW += adv;
                }
                start = i;
                // A line whose LineHeight would pass the box bottom is not drawn, but it still
                // counts towards the returned height.
                if (!measureOnly && y + LineHeight <= box.yMax)
                {
                    int x = align == TextAlign.Center ? box.x + (box.width - lineW) / 2
                        : align == TextAlign.Right ? box.xMax - lineW : box.x;
                    Draw(s, x, y, line.ToString(), tint);
                }
                y += BlockLineHeight;
                // Reaching the end of the text always stops the loop, so a trailing break adds no
                // empty line.
                if (i >= text.Length && !forced || i >= text.Length && forced) break;
            }
            return y - box.y;
        }
    }
}
