using System.Collections.Generic;
using OpenAT.Sim.Modding;
using OpenAT.View.Screens;

namespace OpenAT.View.Modding
{
    // Mods screen (main menu → MODS). Lists the installed mods and toggles them for the
    // NEXT launch. '*' marks a mod whose wanted state differs from what is loaded, '!' one
    // that could not be loaded.
    [ScreenName("mods")]
    public sealed class ModsScreen : KlackerMenuScreen
    {
        const int FirstRow = 2, MaxRows = 11;      // rows 0 and 1 are the title
        int _scroll;

        protected override void Fill()
        {
            IReadOnlyList<LoadedMod> mods = ModBoot.Mods.All;
            Board.PrintAt(0, 0, "MODS (RESTART TO APPLY)");
            Board.PrintAt(0, 1, new string('=', 24));
            HashSet<string> disabled = ModBoot.DisabledIds();
            if (mods.Count == 0) Board.PrintAt(0, 2, "NO MODS INSTALLED");
            // Clamps to the rows left past the scroll offset; with no mods this is zero or less
            // and the loop draws nothing.
            int rows = System.Math.Min(MaxRows, mods.Count - _scroll);
            for (int i = 0; i < rows; i++)
            {
                LoadedMod m = mods[_scroll + i];               // the captured ID: never the row
                string id = m.Id ?? "?";                       // index (which rescans renumber)
                // A mod is wanted on unless the disabled list names it or its manifest turns it
                // off; a missing manifest counts as enabled.
                bool wantOn = !disabled.Contains(id) && (m.Manifest == null || m.Manifest.Enabled);
                bool active = m.Status == ModStatus.Loaded;
                // Load failures win over everything; then '*' for a pending change, blank for
                // active and '-' for off and unchanged.
                char mark = m.Status == ModStatus.Failed || m.Status == ModStatus.Duplicate ? '!'
                          : wantOn != active ? '*' : active ? ' ' : '-';
                string name = (m.Manifest?.DisplayName ?? id).ToUpperInvariant();
                string line = mark + (wantOn ? "ON  " : "OFF ") + name;
                // The board row is 24 characters wide, the same as the title underline.
                if (line.Length > 24) line = line.Substring(0, 24);
                // The closure captures the ID, so a rescan that reorders mods still toggles the
                // right one.
                Item(FirstRow + i, 0, line, () => { ModBoot.SetEnabled(id, !wantOn); Warp(); });
            }
            if (mods.Count > MaxRows)
                Item(FirstRow + MaxRows + 1, 0, "MORE...", () =>
                { _scroll = _scroll + MaxRows >= mods.Count ? 0 : _scroll + MaxRows; Warp(); });
            Item(FirstRow + MaxRows + 2, 0, "# BACK", OnBack);
        }

        protected override void OnBack()
        {
            // Pops back to whatever screen opened this one; opened alone it falls back to the main
            // menu.
            if (App.Screens.All.Count > 1) App.Screens.Remove(this);
            else App.Screens.Set(new MainMenuScreen());
        }
    }
}
