/*
 * Fills the main menu board with a title row and its underline, then menu rows whose hotspots span
 * columns 1 to 20. Each of those hotspots replaces the current screen, except the last, which
 * quits the application.
 */
using UnityEngine;
using OpenAT.Sim;

namespace OpenAT.View.Screens
{
    using OpenAT.View.Render;
    using OpenAT.View.UI;

    /// <summary>
    /// Main menu board; shows the version label bottom-right.
    /// </summary>
    [ScreenName("menu")]
    public sealed class MainMenuScreen : KlackerMenuScreen
    {
        protected override bool ShowVersion => true;

        protected override void Fill()
        {
            Board.PrintAt(0, 0, T(500));
            Board.PrintAt(0, 1, new string('=', 24));
            const int c0 = 1, c1 = 20;
            Item(2, 1, "# " + T(501), () => App.Screens.Set(new NewGameScreen(2)), look: CursorLook.Hot, c0: c0, c1: c1);
            Item(3, 1, T(515), () => App.Screens.Set(new NewGameScreen(150)), look: CursorLook.Hot, c0: c0, c1: c1);
            // Printed, but disabled and without an action.
            Item(4, 1, T(514), null, enabled: false);
            Item(5, 1, T(506), () => App.Screens.Set(new OptionsScreen(false, OptionsPage.Load)), look: CursorLook.Hot, c0: c0, c1: c1);
            Item(7, 1, T(504), () => App.Screens.Set(new NewGameScreen(5)), look: CursorLook.Hot, c0: c0, c1: c1);
            Item(8, 1, T(507), () => App.Screens.Set(new OptionsScreen(false, OptionsPage.Start)), look: CursorLook.Hot, c0: c0, c1: c1);
            // After the intro video, the factory brings back a fresh main menu.
            Item(10, 1, T(505), () => App.Screens.Set(new VideoScreen("intro/intro.smk", () => new MainMenuScreen())), look: CursorLook.Hot, c0: c0, c1: c1);
            Item(11, 1, T(508), () => App.Screens.Set(new CreditsScreen()), look: CursorLook.Hot, c0: c0, c1: c1);
            Item(12, 1, T(509), () => App.Screens.Set(new HighscoreScreen()), look: CursorLook.Hot, c0: c0, c1: c1);
            // Quitting shows the exit cursor look instead of the usual hot one.
            Item(14, 1, T(510), Quit, look: CursorLook.Exit, c0: c0, c1: c1);
        }

        static void Quit() => Application.Quit();
    }
}
