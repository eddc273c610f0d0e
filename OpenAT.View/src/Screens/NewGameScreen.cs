/*
 * Runs the new-game menu as a set of board pages kept in _page: campaign choice, mission list,
 * player names, home airport and a loading page. Go switches the page and refreshes, Fill prints
 * the current page's board text and clickable items, and Update and UpdatePlayers route input. The
 * player pages are drawn and edited by hand here; the other pages fall back to the base screen.
 * Names, the last local player and the home city persist in PlayerPrefs under one prefix. Once the
 * loading board settles, StartGame turns the chosen mission, home city, local player and names
 * into the settings for a new game.
 */
using OpenAT.View.Render;
using OpenAT.View.Session;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Screens {
    /// <summary>Mission select (campaign/add-on), player setup and airport select.</summary>
    [ScreenName("newgame")]
    public sealed class NewGameScreen : KlackerMenuScreen {
        /// <summary>
        /// Page numbers used by _page; page 12 is the add-on mission list, and Fill also matches it
        /// by the literal 12.
        /// </summary>
        public const int MissionsPage = 1, PlayersPage = 2, AirportPage = 5,
            AddOnPage = 12, AddOnPlayersPage = 14, AtfsPage = 122, CampaignPage = 150,
            LoadingPage = 99;

        const string PrefPrefix = "OpenAT.NewGame.";

        int _page;
        /// <summary>
        /// -1 means no mission has been picked, so leaving the players page goes back to the main
        /// menu instead of the mission list.
        /// </summary>
        int _difficulty = -1, _local;
        readonly string[] _names = new string[4], _airlines = new string[4], _abbrevs = new string[4];

        // Name editor
        int _cursorPlayer = -1, _cursorCol;

        // Airport
        int _cityOffset, _homeCity;
        /// <summary>
        /// Counts settled loading time in seconds; the players page sets it to 0 when it moves to
        /// the loading page.
        /// </summary>
        float _loadingWait = -1;

        /// <summary>
        /// The default constructor opens straight on the players page.
        /// </summary>
        public NewGameScreen() : this(2) { }
        public NewGameScreen(int page) { _page = page; }

        public override void OnEnter() {
            _local = Mathf.Clamp(PlayerPrefs.GetInt(PrefPrefix + "LastPlayer", 0), 0, 3);
            for (int i = 0; i < 4; i++) {
                // Each player has three consecutive text IDs; player 2, for example, falls back to
                // texts 1020, 1021 and 1022.
                _names[i] = Load("Name" + i, 1_000 + 10 * i, 21);
                _airlines[i] = Load("Airline" + i, 1_001 + 10 * i, 21);
                _abbrevs[i] = Load("Abbrev" + i, 1_002 + 10 * i, 2);
            }
            _homeCity = PlayerPrefs.GetInt(PrefPrefix + "HomeCity", 0);
            if (_homeCity == 0 || !Assets.GameData.Cities.Contains(_homeCity))
                _homeCity = DefaultHome();
            base.OnEnter();
        }
        /// <summary>
        /// Always returns exactly len characters, uppercased, so the name editor can overwrite any
        /// column up to 17. For example, "Anna" with len 21 becomes "ANNA" followed by 17 spaces.
        /// </summary>
        string Load(string key, int textId, int len) {
            string v = PlayerPrefs.GetString(PrefPrefix + key, "");
            if (string.IsNullOrEmpty(v)) v = T(textId);
            v = v.ToUpperInvariant();
            return v.Length > len ? v.Substring(0, len) : v.PadRight(len);
        }
        void SaveNames() {
            for (int i = 0; i < 4; i++) {
                // The padding is trimmed before saving; Load adds it back on the next visit.
                PlayerPrefs.SetString(PrefPrefix + "Name" + i, _names[i].TrimEnd());
                PlayerPrefs.SetString(PrefPrefix + "Airline" + i, _airlines[i].TrimEnd());
                PlayerPrefs.SetString(PrefPrefix + "Abbrev" + i, _abbrevs[i].TrimEnd());
            }
            PlayerPrefs.SetInt(PrefPrefix + "LastPlayer", _local);
            PlayerPrefs.Save();
        }
        int DefaultHome() {
            var c = Assets.GameData.CityByName(Assets.Language == Formats.TextResource.Language.German ? "Berlin"
                               : Assets.Language == Formats.TextResource.Language.French ? "Paris" : "London");
            // Falls back to the first listed city when the language's capital is not found by
            // name.
            return c?.Id ?? Assets.GameData.Cities.All[0].Id;
        }

        void Go(int page) {
            _page = page;
            // Any open name editor is closed on every page change.
            NewPadPage(); _cursorPlayer = -1;
            if (page == AirportPage) {
                // Page so the selected home is on screen.
                var all = Assets.GameData.Cities.All;
                // A negative index is clamped to 0; the offset is then rounded down to a page of
                // 12, so index 27 gives offset 24 and shows cities 24 to 35.
                int h = Mathf.Max(0, Assets.GameData.Cities.IndexOf(_homeCity));
                _cityOffset = h / 12 * 12;
                if (_cityOffset >= all.Count) _cityOffset = 0;
            }
            Refresh();
        }
        /// <summary>
        /// False as soon as two players share a trimmed name, airline or abbreviation; the players
        /// page then hides its continue item.
        /// </summary>
        bool NamesOk {
            get {
                var n = new System.Collections.Generic.HashSet<string>();
                var a = new System.Collections.Generic.HashSet<string>();
                var b = new System.Collections.Generic.HashSet<string>();
                for (int i = 0; i < 4; i++)
                    if (!n.Add(_names[i].Trim()) || !a.Add(_airlines[i].Trim()) || !b.Add(_abbrevs[i].Trim()))
                        return false;
                return true;
            }
        }

        protected override void Fill() {
            if (_page != 0 && _page != LoadingPage) Board.PrintAt(0, 1, new string('=', 24));
            switch (_page) {
                case MissionsPage: case 12: case AtfsPage: FillMissions(); break;
                case PlayersPage: case AddOnPlayersPage: FillPlayers(); break;
                case AirportPage: FillAirport(); break;
                // Centers the loading text on the 24-column board: a 11-character text starts at
                // column 12 - 4 = 8.
                case LoadingPage: { string t = T(530); Board.PrintAt(12 - (t.Length - 3) / 2, 8, t); break; }
                case CampaignPage: FillCampaigns(); break;
            }
        }
        void FillCampaigns() {
            string title = T(515);
            // The title's first two characters are dropped.
            Board.PrintAt(0, 0, title.Length > 2 ? title.Substring(2) : title);
            // Each campaign presets _difficulty to the first mission of its range in FillMissions
            // (0, 11 or 41), so that mission gets the marker.
            Item(2, 1, T(502), () => { _difficulty = 0; Go(MissionsPage); }, true, 1, 20, CursorLook.Hot);
            Item(3, 1, T(512), () => { _difficulty = 11; Go(AddOnPage); }, true, 1, 20, CursorLook.Hot);
            Item(4, 1, T(513), () => { _difficulty = 41; Go(AtfsPage); }, true, 1, 20, CursorLook.Hot);
            Item(6, 0, T(4001), () => App.Screens.Set(new MainMenuScreen()), true, 1, 20, CursorLook.Hot);
        }
        void FillMissions() {
            Board.PrintAt(0, 0, T(1999));               // =SELECT A MISSION=
            int from, to;
            if (_page == MissionsPage) { from = 0; to = 5; }
            else if (_page == AddOnPage) { from = 11; to = 20; }
            else { from = 41; to = 50; }
            // Missions above the campaign's unlocked mission are shown but disabled.
            int unlocked = MissionProgressStore.Max(Sim.Missions.MissionProgress.CampaignOf(from));
            for (int m = from; m <= to; m++) {
                int row = 2 + m - from;
                // Text IDs: base missions use 2000 + 100·m (mission 3 → 2300), the add-on and
                // third campaign use 3000 + m (mission 11 → 3011). A missing text skips that row
                // and leaves a gap.
                int textId = _page == MissionsPage ? 2000 + 100 * m : 3000 + m;
                string head = Assets.StdText.Get("NewG", textId);
                if (head == null) continue;
                int line = m;
                Item(row, 1, (m == _difficulty ? "==>" : "   ") + head,
                     () => { _difficulty = Mathf.Min(line, unlocked); Warp(); },
                     m <= unlocked, 1, 23, CursorLook.Hot);
            }
            Item(15, 0, T(4001), () => Go(CampaignPage), true, 0, 10, CursorLook.Hot);
            string next = T(4002);
            // Right-aligned: the label starts at column 24 minus its length.
            Item(15, 24 - next.Length, next, () => Go(_page == MissionsPage ? PlayersPage : AddOnPlayersPage),
                 true, 14, 23, CursorLook.Hot);
        }
        void FillPlayers() {
            Board.PrintAt(0, 0, T(999));                // SELECTPLAYER
            for (int y = 0; y < 4; y++) {
                // Only the first 18 characters are printed, matching the editor's last column, 17.
                Board.PrintAt(6, 2 * y + 2, _names[y].Length > 18 ? _names[y].Substring(0, 18) : _names[y]);
                Board.PrintAt(6, 2 * y + 3, _airlines[y].Length > 18 ? _airlines[y].Substring(0, 18) : _airlines[y]);
                Board.PrintAt(3, 2 * y + 3, _abbrevs[y]);
                // Lines of players other than the local one are shown disabled.
                Board.LineDisabled[2 * y + 2] = Board.LineDisabled[2 * y + 3] = y != _local;
            }
            Item(15, 0, T(4001), () => {
                SaveNames();
                // Same return route as OnBack; names are saved before leaving.
                if (_page == AddOnPlayersPage) Go(Sim.Mission.IsAtfs(_difficulty) ? AtfsPage : AddOnPage);
                else if (_difficulty == -1) App.Screens.Set(new MainMenuScreen());
                else Go(MissionsPage);
            }, true, 0, 10, CursorLook.Hot);
            if (NamesOk) {
                string next = T(4000);
                Item(15, 24 - next.Length, next, () => {
                    SaveNames();
                    // The wait is reset after Go so loading time counts from this click.
                    Go(LoadingPage); _loadingWait = 0f;
                }, true, 14, 23, CursorLook.Hot);
            }
        }
        void FillAirport() {
            Board.PrintAt(0, 0, T(600));
            var cities = Assets.GameData.Cities.All;
            // Shows up to 12 cities starting at _cityOffset.
            for (int i = 0; i < 12 && _cityOffset + i < cities.Count; i++) {
                var c = cities[_cityOffset + i];
                int id = c.Id;
                // The home city is written to PlayerPrefs as soon as it is clicked.
                Item(2 + i, 3, c.Name, () => { _homeCity = id; PlayerPrefs.SetInt(PrefPrefix + "HomeCity", id); Warp(); },
                     true, 0, 23, CursorLook.Hot);
                if (id == _homeCity) Board.PrintAt(0, 2 + i, "==>");
            }
            Item(15, 22, T(4003), () => App.Screens.Set(new MainMenuScreen()), true, 22, 23, CursorLook.Hot);
            // Paging arrows only appear when there is a previous or next page of 12.
            if (_cityOffset > 0) Item(15, 10, "<<", () => { _cityOffset = Mathf.Max(0, _cityOffset - 12); Warp(); },
                                      true, 10, 11, CursorLook.Hot);
            if (_cityOffset + 12 < cities.Count) Item(15, 13, ">>", () => { _cityOffset += 12; Warp(); },
                                                      true, 13, 14, CursorLook.Hot);
        }

        protected override void OnBack() {
            switch (_page) {
                case AirportPage:
                case CampaignPage:
                    App.Screens.Set(new MainMenuScreen()); break;
                case MissionsPage: case AddOnPage: case AtfsPage:
                    Go(CampaignPage); break;
                case PlayersPage: case AddOnPlayersPage:
                    // With the name editor open, the first back only closes the editor.
                    if (_cursorPlayer >= 0) { _cursorPlayer = -1; break; }
                    SaveNames();
                    if (_page == AddOnPlayersPage) Go(Sim.Mission.IsAtfs(_difficulty) ? AtfsPage : AddOnPage);
                    else if (_difficulty == -1) App.Screens.Set(new MainMenuScreen());
                    else Go(MissionsPage);
                    break;
            }
        }

        protected override int? TextCursorY =>
            _cursorPlayer >= 0 && (_page == PlayersPage || _page == AddOnPlayersPage)
                ? 129 + 66 * _cursorPlayer + 11 : null;
        public override void Update(InputState input, float dt) {
            PumpPlanes(input, dt);
            if (_page == LoadingPage) {
                Board.Update(dt);
                // The wait only grows while the board is settled, so the game starts after more
                // than 0.25 s of settled time.
                if (Board.Settled && (_loadingWait += dt) > 0.25f) StartGame();
                return;
            }
            // When UpdatePlayers reports the input as handled, the base screen does not process
            // it.
            if ((_page == PlayersPage || _page == AddOnPlayersPage) && UpdatePlayers(input)) return;
            base.Update(input, dt);
        }
        bool UpdatePlayers(InputState input) {
            // Player rows and the per-character name fields.
            const int xFirst = 128, xLast = 512, xField = 223, yPlayers = 129, dPlayer = 66;
            var md = input.Mouse;
            int mx = md.x - OX, my = md.y;
            AddPadTargets(); App.Ui.Targets.Home = new Vector2Int(OX + xFirst + 336, 404);
            for (int y = 0; y < 4; y++) {
                int r = yPlayers + dPlayer * y;
                App.Ui.Targets.Add(OX + xFirst, r, OX + xLast, r + 21);
                App.Ui.Targets.Add(OX + xFirst, r + 22, OX + xLast, r + 44);
                if (mx >= xFirst && mx <= xLast && my >= r && my <= r + 44) {
                    bool field = my < r + 22;
                    if (mx >= xField && field) App.Ui.Cursor = CursorLook.Hot;
                    // Hovering without a press leaves the loop and moves on to keyboard editing.
                    if (!input.LeftDown) break;
                    App.Audio.Play("SOUND/change.raw", 1f);
                    if (y != _local) { _local = y; PlayerPrefs.SetInt(PrefPrefix + "LastPlayer", y); }
                    // A click in the name field sets the column from 16-px cells, clamped to 0–17:
                    // mx 300 gives (300−223)/16 = 4. A click in the airline band closes the
                    // editor.
                    if (mx >= xField && field) { _cursorPlayer = y; _cursorCol = Mathf.Clamp((mx - xField) / 16, 0, 17); }
                    else if (!field) _cursorPlayer = -1;
                    Warp(); input.Consume(); return true;
                }
            }
            if (_cursorPlayer < 0) return false;
            // Letters, umlauts, space, hyphen and period only, uppercased.
            bool changed = false;
            foreach (char raw in input.Typed) {
                char c = char.ToUpperInvariant(raw);
                if (c is not (>= 'A' and <= 'Z') and not ('Ä' or 'Ö' or 'Ü' or ' ' or '-' or '.')) continue;
                // Overwrites the character at the cursor rather than inserting, keeping the
                // field's width.
                var chars = _names[_cursorPlayer].ToCharArray(); chars[_cursorCol] = c;
                _names[_cursorPlayer] = new string(chars);
                _cursorCol = Mathf.Min(17, _cursorCol + 1); changed = true;
            }
            if (input.Backspace && _cursorCol > 0) { DeleteAt(_cursorCol - 1); _cursorCol--; changed = true; }
            if (input.Delete) { DeleteAt(_cursorCol); changed = true; }
            if (input.LeftPressed) _cursorCol = Mathf.Max(0, _cursorCol - 1);
            if (input.RightPressed) _cursorCol = Mathf.Min(17, _cursorCol + 1);
            if (input.UpPressed && _cursorPlayer > 0) _cursorPlayer--;
            if (input.DownPressed && _cursorPlayer < 3) _cursorPlayer++;
            // Enter moves to the start of the next player's name; on the last player it does
            // nothing.
            if (input.Enter && _cursorPlayer < 3) { _cursorPlayer++; _cursorCol = 0; }
            if (changed) Warp();
            // Escape is cleared here so it only closes the editor and does not leave the page.
            if (input.Escape) { _cursorPlayer = -1; input.Escape = false; return true; }
            return changed;
        }
        void DeleteAt(int col) {
            // Shift the rest of the field left over the deleted character.
            string s = _names[_cursorPlayer];
            if (col < 0 || col >= s.Length) return;
            // Appending a space and cutting back to the old length keeps the width fixed: "ABC "
            // with col 1 becomes "AC  ".
            _names[_cursorPlayer] = s.Remove(col, 1) + " ";
            _names[_cursorPlayer] = _names[_cursorPlayer].Substring(0, s.Length);
        }

        public override void Draw(Screen2D s) {
            if (_page != PlayersPage && _page != AddOnPlayersPage) {
                base.Draw(s);
                return;
            }
            // The board row by row, the four player buttons with their slogans,
            // and the blinking cursor under the edited name character.
            const int xFirst = 128, yPlayers = 129, ySlogans = 151, dPlayer = 66;
            // Background first; board rows, buttons, slogans and cursor are drawn over it.
            WideFill.DrawCentered(s, Assets.Texture(Lib, "HAUPTMNU"), 0);
            int ox = OX;
            DrawRow(s, 0, 63, 0);
            DrawRow(s, 1, 85, 0);
            for (int y = 0; y < 4; y++) {
                // Board row 2y+2 holds the name from column 6, and row 2y+3 holds the airline and
                // abbreviation from column 3.
                DrawRow(s, 2 * y + 2, yPlayers + dPlayer * y, 6);
                DrawRow(s, 2 * y + 3, ySlogans + dPlayer * y, 3);
            }
            DrawRow(s, 15, 393, 0);
            for (int y = 0; y < 4; y++) {
                // The local player uses texture PLAYER0–3; the others use PLAYER4–7. Each button
                // is bottom-aligned at 174 + 66·y.
                var button = Assets.Texture(Lib, "PLAYER" + (y == _local ? y : y + 4));
                s.Draw(button, ox + xFirst, 174 + dPlayer * y - button.height);
                s.Draw(Assets.Texture("gli/glstd.gli", "SLOGO" + y), ox + 183, 132 + 66 * y);
            }
            // Blinks about three times a second; x uses column + 6 because names are printed from
            // board column 6.
            if (_cursorPlayer >= 0 && (int)(Time.unscaledTime * 3f) % 2 == 0)
                s.FillRect(new RectInt(ox + 128 + 16 * (_cursorCol + 6), 129 + 66 * _cursorPlayer + 19, 15, 3),
                           new Color32(255, 255, 255, 255));
            DrawVersion(s);
            DrawPlanes(s);
        }

        protected override bool ShowVersion => true;

        /// <summary>
        /// Board cells are 16×22 px. The whole board is drawn shifted so board row `row` lands at
        /// screen y, and the clip shows only that row: row 2 at y 129 puts the board origin at 85.
        /// </summary>
        void DrawRow(Screen2D s, int row, int y, int firstCol = 0) {
            // One board line clipped onto its own screen row, from the given column on.
            int x = OX + 128 + firstCol * 16;
            s.PushClip(new RectInt(x, y, (24 - firstCol) * 16, 22));
            Board.Draw(s, OX + 128, y - row * 22);
            s.PopClip();
        }

        void StartGame() {
            var settings = new Sim.NewGameSettings { Difficulty = _difficulty, HomeCity = _homeCity, LocalPlayer = _local };
            // Current Unix seconds are used only when the preference is 0; otherwise the start
            // time is left null.
            settings.StartTime = PlayerPrefs.GetInt("OpenAT.Opt.RandomStartDay", 1) == 0
                ? (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds
                : null;
            settings.Seed = System.Environment.TickCount;
            for (int i = 0; i < 4; i++) {
                // Trimming drops the editor's fixed-width padding.
                settings.PlayerNames[i] = _names[i].Trim();
                settings.AirlineNames[i] = _airlines[i].Trim();
                settings.Abbreviations[i] = _abbrevs[i].Trim();
            }
            App.StartNewGame(settings);
        }
    }
}
