/*
 * Prints the stored high score table onto the menu board and leaves for the main menu through one
 * guarded Back, reached from the menu item, a left click or the back handler.
 */
using OpenAT.Sim.Stats;
using OpenAT.View.Session;
using OpenAT.View.UI;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// The high scores page: a title plus the six ranked entries, left with the back item
    /// or a left click.
    /// </summary>
    [ScreenName("highscores")]
    public sealed class HighscoreScreen : KlackerMenuScreen
    {
        /// <summary>
        /// Set on the first Back, so a click and the item firing in the same frame switch screens
        /// only once.
        /// </summary>
        bool _left;

        protected override void Fill()
        {
            Board.PrintAt(0, 0, T(1100));
            HighscoreTable t = HighscoreStore.Table;
            for (int r = 1; r <= 6; r++)
            {
                HighscoreEntry e = t[r - 1];
                Board.PrintAt(0, 2 * r, r + ".");
                Board.PrintAt(3, 2 * r, e.Name ?? "");
                Board.PrintAt(3, 2 * r + 1, UiKit.Thousands(e.Score));
            }
            Item(15, 0, T(4001), () => Back(), true, 0, 6, CursorLook.Hot);
        }

        public override void Update(InputState input, float dt)
        {
            base.Update(input, dt);
            if (input.LeftDown)
            {
                Back();
            }
        }

        protected override void OnBack() => Back();

        void Back()
        {
            if (_left)
            {
                return;
            }
            _left = true;
            App.Screens.Set(new MainMenuScreen());
        }
    }
}
