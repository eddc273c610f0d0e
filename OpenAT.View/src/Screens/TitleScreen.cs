using OpenAT.View.Render;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// The title picture ("room/titel.gli" TITEL) with the title music. It
    /// stays up for 2.5 s, then the main menu follows - any input skips the
    /// hold.
    /// </summary>
    [ScreenName("title")]
    public sealed class TitleScreen : GameScreen
    {
        private const string Lib = "room/titel.gli";
        private const float HoldSeconds = 2.5f;

        private float _shown;

        public override void OnEnter() => App.Music?.Play("SOUND/title.mid", true);

        public override void Update(InputState input, float dt)
        {
            // Each frame counts at most 0.1 s, so one long stall does not skip the hold.
            _shown += Mathf.Min(dt, 0.1f);
            if (_shown >= HoldSeconds || input.LeftDown || input.RightDown
                || input.Enter || input.Escape || input.Space)
                App.Screens.Set(new MainMenuScreen());
        }

        public override void Draw(Screen2D s) => WideFill.DrawCentered(s, Assets.Texture(Lib, "TITEL"));

        /// <summary>
        /// The title library is released once the picture is gone.
        /// </summary>
        public override void OnExit() => Assets.Unload(Lib);
    }
}
