using OpenAT.View.Rooms.Framework;
using UnityEngine;

namespace OpenAT.View.Render
{
    /// <summary>
    /// Wide presentation for design-area-native pictures (640x480): flanks extended only
    /// with what is there - the picture's edge mirrored and dimmed - or plain black.
    /// When the presentation is on, every picture is drawn at the design width and the
    /// screen's extra width becomes space at the sides - see Screen2D.Width. Each room
    /// calls DrawCentered instead of Draw.
    /// </summary>
    public static class WideFill
    {
        /// <summary>The current fill style:
        /// <b>StretchedEdge</b> - mirrored edge columns; <b>Black</b> - no fill.</summary>
        public static Style Current = Style.StretchedEdge;

        public enum Style { Black, StretchedEdge }

        /// <summary>Draws a design-width picture at y for the current frame: centred, flanked
        /// on a widened frame; unchanged on 640x480.</summary>
        public static void DrawCentered(Screen2D s, Texture tex, int y = 0)
        {
            // On a 640 frame with a 640 picture, x is 0 and Sides draws nothing.
            int x = (s.Width - tex.width) / 2;
            Sides(s, tex, x, y);
            s.Draw(tex, x, y);
        }

        public static void Sides(Screen2D s, Texture tex, int x, int y)
        {
            // Flanks are drawn only when there is space to the left. The right side is assumed to
            // be as wide, which holds when the picture is centred.
            if (x <= 0 || Current == Style.Black) return;
            Color32 tint = new Color32(85, 85, 85, 255);        // quiet in the side margins
            int leftW = x, rightW = s.Width - x - tex.width;
            // Each flank copies at most one picture width. On a wider frame the rest stays the
            // clear colour.
            int stripL = Mathf.Min(leftW, tex.width), stripR = Mathf.Min(rightW, tex.width);
            // The picture's edges mirrored as flanks, cropped to the wide frame
            s.DrawScaled(tex, new Rect(x - stripL, y, stripL, tex.height),
                new Rect(0, 0, stripL, tex.height), tint, flipX: true);
            s.DrawScaled(tex, new Rect(x + tex.width, y, stripR, tex.height),
                new Rect(tex.width - stripR, 0, stripR, tex.height), tint, flipX: true);
            // A soft shadow along both seams, fading outwards
            for (int i = 0; i < 8; i++)
            {
                // The shadow is 8 columns on each side, with alpha falling from 120 to 15 in steps
                // of 15.
                byte a = (byte)(120 - i * 15);
                s.FillRect(new RectInt(x - 1 - i, y, 1, tex.height), new Color32(0, 0, 0, a));
                s.FillRect(new RectInt(x + tex.width + i, y, 1, tex.height), new Color32(0, 0, 0, a));
            }
        }
    }
}
