using System.Collections.Generic;
using OpenAT.View.Render;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// The credits roll (room/credits.gli). BACK is the background and LEFT/RIGHT frame
    /// the text, which scrolls up over it one pixel per step, a step every 0.06 s
    /// (0.01 s with Ctrl held).
    /// </summary>
    [ScreenName("credits")]
    public sealed class CreditsScreen : GameScreen
    {
        const string Lib = "room/credits.gli";
        readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Starts at -2 so the text begins two steps below the bottom edge.
        /// </summary>
        float _pos = -2f;
        float _acc;

        public override void OnEnter()
        {
            // The lines run from Cred 1000 up to an EOF line.
            for (int i = 0; i < 2000; i++)
            {
                string s = Assets.StdText.Get("Cred", 1000 + i);
                if (s == null || s.Trim() == "EOF")
                {
                    break;
                }
                // Lines of zero or one character become blank lines that still take their 40-pixel
                // slot.
                _lines.Add(s.Length <= 1 ? "" : s);
            }
        }

        public override void Update(InputState input, float dt)
        {
            _acc += dt;
            float step = input.Ctrl ? 0.01f : 0.06f;
            // Steps are counted off the accumulated time, so a long frame still scrolls the right
            // distance.
            while (_acc >= step)
            {
                _acc -= step;
                _pos++;
            }
            // Any click or key returns to the main menu.
            if (input.LeftDown || input.RightDown || input.Escape || input.Enter || input.Space || input.Typed.Count > 0)
            {
                App.Screens.Set(new MainMenuScreen());
            }
        }

        public override void Draw(Screen2D s)
        {
            WideFill.DrawCentered(s, Assets.Texture(Lib, "BACK"), 0);
            int ox = OX;
            BitmapFont f = App.Ui.Kit.BigGrey;
            s.PushClip(new RectInt(ox, 0, 640, 480));
            // Starts 13 lines before the one at the scroll offset, enough to cover 480 pixels at
            // 40 per line plus one partly visible line.
            for (int i = Mathf.Max(0, (int)(_pos / 40) - 13); i < _lines.Count; i++)
            {
                int y = 480 + i * 40 - (int)_pos;
                // Lines are in order, so the first one below the screen ends the loop.
                if (y > 480)
                {
                    break;
                }
                if (y >= -40)
                {
                    f.Draw(s, ox + 40 + 280, y, _lines[i], TextAlign.Center);
                }
            }
            s.PopClip();
            s.Draw(Assets.Texture(Lib, "LEFT"), ox, 0);
            Texture2D r = Assets.Texture(Lib, "RIGHT");
            s.Draw(r, ox + 640 - r.width, 0);
        }

        public override void OnExit()
        {
            Assets.Unload(Lib);
        }
    }
}
