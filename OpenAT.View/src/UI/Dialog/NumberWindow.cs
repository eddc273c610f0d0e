using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI.Dialog
{
    /// <summary>Floating number window (gli/glnumber.gli) centred above the bottom of the dialog area.
    /// Its size grows in steps of 10 with a 3:2 aspect until the text fits, then the height shrinks to the text.</summary>
    public sealed class NumberWindow
    {
        public string Text;               // non-breaking spaces: blanks must not be trimmed away
        private int _w;
        private int _h;

        public void Set(UiKit kit, string text)
        {
            // Empty or null text hides the window; ordinary spaces become non-breaking ones.
            Text = string.IsNullOrEmpty(text) ? null : text.Replace(' ', '\u00a0');
            if (Text == null) { return; }
            var font = kit.DialogPartner;
            string t = text;
            int w = 60;

            int h = w * 2 / 3;
            // Width grows in steps of 10 from 60 with height two thirds of it, e.g. 90 gives 60,
            // until the wrapped text fits or 630 is reached.
            for (; w <= 630; w += 10)
            {
                h = w * 2 / 3;
                int need = font.DrawBlock(null, new RectInt(0, 0, w, 2000), t, Color.white, TextAlign.Left, true);
                if (need <= h) { break; }
            }
            // shrink the height to the text
            while (h - 10 >= font.DrawBlock(null, new RectInt(0, 0, w, 2000), t, Color.white, TextAlign.Left, true))
            {
                h -= 10;
            }
            _w = w + 20;                // margin around the text
            _h = h + 20;
        }

        public void Draw(Screen2D s, UiKit kit, int canvasX)
        {
            if (Text == null) { return; }
            Texture2D frame = kit.Assets.Texture("gli/glnumber.gli", "NUMBERS");
            // Centred on a 640-wide dialog area with its bottom edge at 439.
            int x = canvasX + 320 - _w / 2;
            int y = 439 - _h;
            s.DrawScaled(frame, new Rect(x, y, _w, _h), new Rect(0, 0, frame.width, frame.height), Color.white);
            var font = kit.DialogPartner;
            // Non-breaking spaces are turned back so the font can wrap at blanks.
            string t = Text.Replace('\u00a0', ' ');
            int th = font.DrawBlock(null, new RectInt(0, 0, _w - 20, 2000), t, Color.white, TextAlign.Left, true);
            font.DrawBlock(s, new RectInt(x + 10, y + (_h - th) / 2, _w - 20, th + 2), t, Color.white, TextAlign.Left, false);
        }
    }
}
