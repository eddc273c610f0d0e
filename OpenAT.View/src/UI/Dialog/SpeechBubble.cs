using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI.Dialog
{
    /// <summary>The speech bubble drawn from the XBLASE pieces of gli/glstd.gli: corners and sides are drawn at
    /// their own size, the middle is stretched to fill the width.</summary>
    public static class SpeechBubble
    {
        // 01/02/05/06 corners of a tall bubble, 07..10 corners of a low one, 03/04 left/right sides,
        // 11..14 pointer below/above/left/right.
        private static Texture2D P(UiKit kit, int i)
        {
            return kit.WhiteTrans("gli/glstd.gli", "XBLASE" + i.ToString("00"));
        }

        public static void Draw(Screen2D s, UiKit kit, int x1, int y1, int x2, int y2, Vector2Int? entry)
        {
            int w = x2 - x1;
            int h = y2 - y1;
            if (w <= 0 || h <= 0) { return; }
            // A height of 68 or more uses the tall corner set.
            bool tall = h >= 68;                // tall: 1/2/5/6, low: 7/8/9/10
            Texture2D tlg = P(kit, tall ? 1 : 7);
            Texture2D trg = P(kit, tall ? 2 : 8);
            Texture2D blg = P(kit, tall ? 5 : 9);
            Texture2D brg = P(kit, tall ? 6 : 10);
            Texture2D left = P(kit, 3);
            Texture2D right = P(kit, 4);
            // Left corner takes at most half the width, the right corner the rest, so a narrow
            // bubble never overlaps.
            int lw = Mathf.Min(tlg.width, w / 2);
            int rw = Mathf.Min(trg.width, w - lw);
            int gap = w - lw - rw;
            int th = tlg.height;
            int bh = blg.height;
            // When both corners do not fit, the top keeps h/2 rows and the bottom gets the
            // remainder, e.g. h 41 gives 20 and 21.
            if (th + bh > h)                    // corners taller than the bubble: split at half height
            {
                th = h / 2;
                bh = h - th;
            }
            void Row(Texture2D l, Texture2D m, int y, int srcY, int rows)
            {
                if (rows <= 0) { return; }
                s.Draw(l, x1, y, new RectInt(0, srcY, lw, rows), Color.white);
                if (gap > 0)
                {
                    // The gap is filled by stretching a 30-pixel strip taken 40 pixels in from the
                    // right edge of the left piece.
                    s.DrawScaled(l, new Rect(x1 + lw, y, gap, rows),
                                 new Rect(l.width - 40, srcY, 30, rows), Color.white);
                }
                // The right piece is cut from its right edge so its outer border stays visible.
                s.Draw(m, x2 - rw, y, new RectInt(m.width - rw, srcY, rw, rows), Color.white);
            }
            Row(tlg, trg, y1, 0, th);
            int rowy = y1 + th;
            int by = y2 - bh;
            // Sides are tiled at their own height; a zero-height side falls back to one row
            // covering the whole middle.
            int step = left.height > 0 ? left.height : by - rowy;
            while (rowy < by)
            {
                int rows = Mathf.Min(step, by - rowy);
                Row(left, right, rowy, 0, rows);
                rowy += rows;
            }
            // The bottom row is taken from the lower end of the corner texture, so a shortened
            // bottom keeps its outer edge.
            Row(blg, brg, y2 - bh, blg.height - bh, bh);
            if (entry == null) { return; }
            // pointer towards the speaker
            Vector2Int entryPos = entry.Value;
            // Below and above are tested first, so a speaker at a corner gets a vertical pointer;
            // a speaker inside the bubble gets none.
            if (entryPos.y >= y2 - 1)          // speaker below the bubble
            {
                Texture2D roof = P(kit, 11);
                // Pointers overlap the bubble edge by 2 pixels so no seam shows.
                s.Draw(roof, entryPos.x - roof.width / 2, y2 - 2);
            }
            else if (entryPos.y <= y1 + 1)     // above
            {
                Texture2D roof = P(kit, 12);
                s.Draw(roof, entryPos.x - roof.width / 2, y1 - roof.height + 2);
            }
            else if (entryPos.x <= x1)         // to the left
            {
                Texture2D roof = P(kit, 13);
                s.Draw(roof, x1 - roof.width + 2, entryPos.y - roof.height / 2);
            }
            else if (entryPos.x >= x2)         // to the right
            {
                Texture2D roof = P(kit, 14);
                s.Draw(roof, x2 - 2, entryPos.y - roof.height / 2);
            }
        }
    }
}
