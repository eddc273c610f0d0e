/*
 * A full-screen end card: a grey veil with a white flash that fades out over the first 0.27 s,
 * under a centred GAMEOVER or OKAY label. Opening it resets the timer, plays a sound and holds
 * session time. Update counts unscaled time, so the card keeps timing while the game is held.
 * After 3 s a left or right click clears the session, resets the rooms and opens the main menu;
 * after a win it first plays the outro chosen by difficulty and by which button was used.
 */
using OpenAT.Sim.Missions;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Aufsicht
{
    /// <summary>
    /// gameOverMenu (assets/scripts/rooms/aufsicht.cnut:3506) – "Game Over" (or OKAY) card after a defeat
    /// or a win (type 17). After 3 s a click returns to the main menu; after a win it first plays the
    /// outro chosen for the left or right click.
    /// </summary>
    public sealed class GameOverMenu : PopupMenu
    {
        private const string Lib = "gli/gameover.gli";
        private readonly bool _lost;
        private float _t;

        public GameOverMenu(bool lost)
        {
            _lost = lost;
        }

        public override int Type => MenuIds.GameOver;
        public override Vector2Int Size => new Vector2Int(640, 440);
        public override Vector2Int? FixedPos => new Vector2Int(0, 0);

        public override void OnOpen()
        {
            _t = 0f;
            App.Audio.Play("SOUND/cam.raw", 1f);
            if (App.Session != null)
            {
                App.Session.HoldTime = true;
            }
        }

        public override void Update(InputState input, Vector2Int l)
        {
            // Unscaled time ignores Time.timeScale, so the 3 s wait runs whatever the game speed.
            _t += Time.unscaledDeltaTime;
            if (input.LeftDown && _t > 3f) Quit(false);
        }

        public override void OnRightClick()
        {
            if (_t > 3f) Quit(true);
        }

        private void Quit(bool rightClick)
        {
            Close();
            GameApp a = App;
            // Difficulty is read before the session is cleared; without a session it is -1.
            int diff = a.Session?.World.Difficulty ?? -1;
            string intro = _lost ? null : MissionProgress.OutroAfterWin(diff, rightClick);
            // The session is cleared and the rooms reset before the next screen is set.
            a.Session = null;
            a.Rooms.Reset();
            if (intro != null)
            {
                // The video gets a factory for the main menu, which it shows once it has finished.
                a.Screens.Set(new VideoScreen(intro,
                    () => (GameScreen)new MainMenuScreen()));
            }
            else
            {
                a.Screens.Set(new MainMenuScreen());
            }
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.FillRect(new RectInt(0, 0, s.Width, s.Height), new Color32(70, 70, 70, 190));
            if (_t < 0.27f)
            {
                // k falls from 1 to 0, so the flash's alpha drops from 255; at 0.135 s it is about
                // 127.
                float k = 1f - _t / 0.27f;
                s.FillRect(new RectInt(0, 0, s.Width, s.Height),
                    new Color32(255, 255, 255, (byte)(255 * k)));
            }
            Texture2D label = Assets.Texture(Lib, _lost ? "GAMEOVER" : "OKAY");
            // The label is centred on 320,330 of the card using its own width and height.
            s.Draw(label, x + 320 - label.width / 2, y + 330 - label.height / 2);
        }
    }
}
