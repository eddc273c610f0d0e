/*
 * Drives the options board as a small page machine: Go switches the page, drops any slot edit and
 * refreshes, and Fill hands the board to one filler per page, which prints text and registers
 * click actions. Those actions store settings in PlayerPrefs, apply them at once and call Warp.
 * Opened in-game, the board holds the session clock and mutes ambience from OnEnter until OnExit.
 * On the save page, BeginEdit, UpdateEditing and CommitEdit or CancelEdit form a title editor that
 * takes input ahead of the base menu. Update also turns mouse drags across a sound slider into
 * fresh presses.
 */
using System;
using OpenAT.Formats;
using OpenAT.Sim.Save;
using OpenAT.View.Boot;
using OpenAT.View.Session;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// The options board: start page, graphics, sound (with real sliders) and
    /// other settings (with the extras and gamepad button pages), plus the
    /// in-game load/save slots and the leave-game page. Toggle values live in
    /// PlayerPrefs under "OpenAT.Opt.{key}".
    /// </summary>
    [ScreenName("options")]
    public sealed class OptionsScreen : KlackerMenuScreen
    {
        public const string Prefix = "OpenAT.Opt.";

        /// <summary>
        /// Null outside slot editing. Otherwise it gives the y of the edited slot's text row, which
        /// is board line slot+2 as in FillSlots: slot 0 gives 63 + 44 + 11 = 118.
        /// </summary>
        protected override int? TextCursorY =>
            _editSlot < 0 ? null : 63 + 22 * (_editSlot + 2) + 11;

        /// <summary>
        /// Stored as 1 or 0. A key that was never written returns def, so every toggle reads as on
        /// until first changed, unless a default is passed.
        /// </summary>
        public static bool Get(string key, bool def = true) =>
            PlayerPrefs.GetInt(Prefix + key, def ? 1 : 0) != 0;

        private static void Set(string key, bool v)
        {
            PlayerPrefs.SetInt(Prefix + key, v ? 1 : 0);
            // Commit at once, then nothing dirty survives a quit.
            PlayerPrefs.Save();
        }

        private readonly bool _inGame;
        private OptionsPage _page;
        private AudioSource _ambienceLoop;
        private int _ambientBefore = 100;

        /// <summary>
        /// ScreenFactory only picks types with a public parameterless constructor, so this is how
        /// the "options" name gets created; that path always opens the out-of-game board on the
        /// start page.
        /// </summary>
        public OptionsScreen() : this(false) { }

        public OptionsScreen(bool inGame, OptionsPage page = OptionsPage.Start)
        {
            _inGame = inGame;
            _page = page;
        }

        public override void OnEnter()
        {
            // In-game the clock stops and the ambience is muted while the board
            // is open; both are restored in OnExit.
            if (_inGame && App.Session != null) App.Session.HoldTime = true;
            if (_inGame)
            {
                // Kept so OnExit can restore the player's level. The 100 default is only read
                // in-game, and by then this line has overwritten it.
                _ambientBefore = App.Audio.GlobalAmbientVolume;
                App.Audio.SetGlobalAmbientVolume(0);
            }
            if (_inGame) KlackerPlanes.Reset();
            base.OnEnter();
        }

        public override void OnExit()
        {
            // Cleared whenever a session exists, even out of game, which also ends the hold set by
            // BeginEdit.
            if (App.Session != null) App.Session.HoldTime = false;
            if (_inGame) App.Audio.SetGlobalAmbientVolume(_ambientBefore);
            App.Audio.StopLoop(_ambienceLoop);
            App.Audio.SaveVolumes();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Leaving the sound page stops the ambience preview loop so it does not keep playing under
        /// other pages. Any unfinished slot title is dropped, and a null _headers makes FillSlots
        /// reread the disk.
        /// </summary>
        private void Go(OptionsPage p)
        {
            if (_page == OptionsPage.Sound && p != OptionsPage.Sound)
            {
                App.Audio.StopLoop(_ambienceLoop);
                _ambienceLoop = null;
            }
            _page = p;
            NewPadPage();
            _editSlot = -1;
            // Entering a save page is a fresh look at the disk.
            if (p == OptionsPage.Load || p == OptionsPage.Save) _headers = null;
            Refresh();
        }

        /// <summary>
        /// Board line and column of the last press or drag step. Update compares against them to
        /// notice when a drag enters a new slider cell.
        /// </summary>
        private int _dragLine = -1, _dragCol = -1;

        /// <summary>
        /// In-game the board was added over the running game, so removing it returns there. From
        /// the main menu it replaces the menu and must rebuild it.
        /// </summary>
        private void CloseOptions()
        {
            if (_inGame) App.Screens.Remove(this);
            else App.Screens.Set(new MainMenuScreen());
        }

        /// <summary>
        /// Back climbs one level: Extras to Other, PadButtons to Extras, every other sub-page to
        /// Start. The first back on a listening gamepad row only cancels the listen.
        /// </summary>
        protected override void OnBack()
        {
            if (_page == OptionsPage.Start) { CloseOptions(); return; }
            // The save pages are cards of their own - back closes them, not the board
            if (_page == OptionsPage.Load || _page == OptionsPage.Save) { CloseOptions(); return; }
            if (_page == OptionsPage.Extras) { Go(OptionsPage.Other); return; }
            if (_page == OptionsPage.PadButtons)
            {
                if (App.Ui.Pad.Listening) { App.Ui.Pad.CancelListen(); _listenRow = -1; Warp(); }
                else Go(OptionsPage.Extras);
                return;
            }
            Go(OptionsPage.Start);
        }

        protected override void Fill()
        {
            Board.PrintAt(0, 1, new string('=', 24));
            switch (_page)
            {
                case OptionsPage.Start: FillStart(); break;
                case OptionsPage.Graphics: FillGraphics(); break;
                case OptionsPage.Sound: FillSound(); break;
                case OptionsPage.Other: FillOther(); break;
                case OptionsPage.Load:
                case OptionsPage.Save: FillSlots(); break;
                case OptionsPage.LeaveGame: FillLeave(); break;
                case OptionsPage.Extras: FillExtras(); break;
                case OptionsPage.PadButtons: FillPadButtons(); break;
            }
        }

        private void FillStart()
        {
            Board.PrintAt(0, 0, Misc(4000));
            Item(2, 0, Misc(4001), () => Go(OptionsPage.Graphics));
            Item(3, 0, Misc(4002), () => Go(OptionsPage.Sound));
            Item(4, 0, Misc(4003), () => Go(OptionsPage.Other));
            if (_inGame)
            {
                Item(6, 0, Misc(4004), () => Go(OptionsPage.Load));
                Item(7, 0, Misc(4005), () => Go(OptionsPage.Save));
                Item(9, 0, Misc(4006), () => Go(OptionsPage.LeaveGame));
                Item(11, 0, Misc(4008), CloseOptions);
            }
            else Item(6, 0, Misc(4007), CloseOptions);
        }

        /// <summary>
        /// The label is Misc(textBase) when off and Misc(textBase + 1) when on, so PlanesOnApron
        /// shows 4012 while set. The click writes the opposite of v as read at fill time, then runs
        /// the optional apply with the new value.
        /// </summary>
        private void Toggle(int row, string key, int textBase, bool def = true, Action<bool> apply = null)
        {
            bool v = Get(key, def);
            Item(row, 0, Misc(textBase + (v ? 1 : 0)), () =>
            {
                Set(key, !v);
                apply?.Invoke(!v);
                Warp();
            });
        }

        private void FillGraphics()
        {
            // Reuses the start-page label as the heading: leading '#' and spaces and trailing dots
            // are stripped, then a colon is added.
            Board.PrintAt(0, 0, Misc(4001).TrimStart('#', ' ').TrimEnd('.') + ":");
            Toggle(2, "PlanesOnApron", 4011);
            Toggle(3, "Passengers", 4013);
            Toggle(4, "Fade", 4015, apply: v =>
            {
                // Fade is also written to its own "OpenAT.Fade" key outside the Prefix scheme and
                // takes effect immediately.
                PlayerPrefs.SetInt("OpenAT.Fade", v ? 1 : 0);
                App.Ui.Fade.Enabled = v;
            });
            Toggle(5, "ThoughtBubbles", 4020);
            Toggle(6, "Scrolling", 4022);
            Toggle(7, "Transparency", 4024);
            Toggle(8, "Shadows", 4026);
            bool ws = App.Screen.Widescreen;
            Item(10, 0, "# WIDESCREEN     : " + (ws ? "ON" : "OFF"), () =>
            {
                App.Screen.Widescreen = !ws;
                // Kept under "OpenAT.Widescreen", outside Prefix, so Get cannot read it; the shown
                // state comes from App.Screen.
                PlayerPrefs.SetInt("OpenAT.Widescreen", ws ? 0 : 1);
                Warp();
            });
            // Accented letters: fall back to their base letter, or leave that off.
            bool fb = Assets.BaseLetterFallback;
            Item(11, 0, "# ACCENT LETTERS : " + (fb ? "BASE" : "OFF"), () =>
            {
                Assets.BaseLetterFallback = !fb;
                // Unlike most direct writes here, this key lies under Prefix and is saved at once.
                PlayerPrefs.SetInt("OpenAT.Opt.BaseLetterFallback", fb ? 0 : 1);
                PlayerPrefs.Save();
                Warp();
            });
            Item(12, 0, Misc(4099), () => Go(OptionsPage.Start));
        }

        private void FillSound()
        {
            Board.PrintAt(0, 0, Misc(4120));
            bool midi = Get("Midi", true);
            // Text 4130 or 4131. Switching on starts the looping title music; switching off stops
            // whatever music plays.
            Item(2, 0, Misc(4130 + (midi ? 1 : 0)), () =>
            {
                Set("Midi", !midi);
                if (!midi) App.Music?.Play("SOUND/title.mid", true);
                else App.Music?.Stop();
                Warp();
            });
            bool digital = Get("DigitalSound", true);
            Item(7, 0, Misc(4132 + (digital ? 1 : 0)), () =>
            {
                Set("DigitalSound", !digital);
                // Acts on Unity's global listener volume, so all audio goes to 0 or full.
                AudioListener.volume = digital ? 0f : 1f;
                Warp();
            });
            // Only the ambience slider previews as a loop; the other four play their sample once
            // per click.
            Slider(9, 4122, () => App.Audio.AmbienceVolume, v => App.Audio.AmbienceVolume = v, "SOUND/raunen.raw", true);
            Slider(10, 4123, () => PlayerPrefs.GetFloat("OpenAT.Opt.Announcements", 1f), v => PlayerPrefs.SetFloat("OpenAT.Opt.Announcements", v), "SOUND/opt_hinw.raw");
            Slider(11, 4124, () => App.Audio.VoiceVolume, v => App.Audio.VoiceVolume = v, "SOUND/opt_say.raw");
            Slider(12, 4125, () => App.Audio.EffectsVolume, v => App.Audio.EffectsVolume = v, "SOUND/Kaffee.raw");
            Slider(13, 4126, () => PlayerPrefs.GetFloat("OpenAT.Opt.Planes", 1f), v => PlayerPrefs.SetFloat("OpenAT.Opt.Planes", v), "SOUND/prop.raw");
            Item(15, 0, Misc(4099), () => Go(OptionsPage.Start));
        }

        /// <summary>
        /// Shows value 0..1 as eight cells, with the bar at round(value*7) clamped to 0..7. For
        /// example, 0.6 gives 4.2, shown as "----|---". Clicking cell i stores i/7, so cell 7 is
        /// exactly 1. The preview plays at i/8, so cell 7 plays at 0.875.
        /// </summary>
        private void Slider(int row, int textId, Func<float> get, Action<float> set, string sample, bool loop = false)
        {
            Board.PrintAt(0, row, Misc(textId));
            // Each of the eight cells is a button: clicking sets the value and
            // plays the sample at that level.
            int cur = Mathf.Clamp(Mathf.RoundToInt(get() * 7), 0, 7);
            var c = new char[8];
            for (int i = 0; i < 8; i++) c[i] = i == cur ? '|' : '-';
            Board.PrintAt(15, row, new string(c));
            for (int i = 0; i < 8; i++)
            {
                int value = i;
                Hotspot(row, 15 + i, 15 + i, () =>
                {
                    set(value / 7f);
                    if (loop)
                    {
                        // The first click starts the loop and later clicks only change its volume;
                        // Go and OnExit stop it.
                        if (_ambienceLoop == null) _ambienceLoop = App.Audio.PlayLoop(sample, value / 8f);
                        else _ambienceLoop.volume = value / 8f;
                    }
                    else App.Audio.Play(sample, value / 8f / Mathf.Max(0.01f, App.Audio.EffectsVolume));
                    Warp();
                });
            }
        }

        private void FillOther()
        {
            Board.PrintAt(0, 0, Misc(4030));
            Toggle(2, "Assistant", 4031);
            Toggle(3, "Advisor", 4033);
            Toggle(4, "Autosave", 4038);
            Toggle(5, "Fax", 4040);
            // RealCodes applies to the game data immediately, both on and off.
            Toggle(6, "RealCodes", 4042, true, on => Assets.GameData.UseRealCodes(on));
            // Kept under its own key outside Prefix, default on; text 4044 when off, 4045 when on.
            bool bubbles = PlayerPrefs.GetInt("OpenAT.SpeechBubbles", 1) != 0;
            Item(7, 0, Misc(4044 + (bubbles ? 1 : 0)), () =>
            {
                PlayerPrefs.SetInt("OpenAT.SpeechBubbles", bubbles ? 0 : 1);
                Warp();
            });
            Toggle(8, "ShortBriefing", 4048);
            Toggle(9, "RandomStartDay", 4050);
            Item(10, 0, "# MODS...", () => App.Screens.Push(new Modding.ModsScreen()));
            Item(11, 0, Assets.Language == TextResource.Language.German ? "# OPENAT-EXTRAS..." : "# OPENAT EXTRAS...", () => Go(OptionsPage.Extras));
            Item(13, 0, Misc(4099), () => Go(OptionsPage.Start));
        }

        private void FillExtras()
        {
            bool de = Assets.Language == TextResource.Language.German;
            Board.PrintAt(0, 0, de ? "OPENAT-EXTRAS:" : "OPENAT EXTRAS:");
            var all = Extras.All;
            for (int i = 0; i < all.Length; i++)
            {
                var sw = all[i];
                bool v = Extras.Get(sw.Field);
                string state = v ? (de ? "AN" : "ON") : (de ? "AUS" : "OFF");
                Item(2 + i, 0, $"# {sw.Label(Assets.Language).PadRight(17)}{state}", () =>
                {
                    Extras.Set(App, sw.Field, !v);
                    Warp();
                });
            }
            Item(3 + all.Length, 0, de ? "# GAMEPAD-TASTEN..." : "# GAMEPAD BUTTONS...", () => Go(OptionsPage.PadButtons));
            Item(5 + all.Length, 0, Misc(4099), () => Go(OptionsPage.Other));
        }

        /// <summary>
        /// Board line of the action waiting for a gamepad button, or -1. That row shows the press
        /// prompt instead of the bound button.
        /// </summary>
        private int _listenRow = -1;

        private void FillPadButtons()
        {
            bool de = Assets.Language == TextResource.Language.German;
            Board.PrintAt(0, 0, de ? "GAMEPAD-TASTEN:" : "GAMEPAD BUTTONS:");
            var actions = PadBindings.Actions;
            for (int i = 0; i < actions.Length && i < 13; i++)
            {
                var a = actions[i];
                int row = 2 + i;
                string name = PadBindings.Label(a, de).PadRight(12);
                string key = _listenRow == row
                    ? (de ? "TASTE..." : "PRESS...")
                    : PadBindings.Name(PadBindings.Get(a));
                Item(row, 0, $"# {name}{key}", () =>
                {
                    _listenRow = row;
                    // The callback binds the pressed button, ends the listen and redraws. The
                    // click itself redraws at once to show the prompt.
                    App.Ui.Pad.ListenForButton(button =>
                    {
                        PadBindings.Set(a, button);
                        _listenRow = -1;
                        Warp();
                    });
                    Warp();
                });
            }
            Item(15, 0, de ? "# STANDARD" : "# DEFAULTS", () =>
            {
                // A pending listen is cancelled first, so its callback cannot rebind an action
                // after the reset.
                App.Ui.Pad.CancelListen();
                _listenRow = -1;
                PadBindings.ResetAll();
                Warp();
            }, true, 0, 10);
            Item(15, 13, Misc(4099), () => { App.Ui.Pad.CancelListen(); _listenRow = -1; Go(OptionsPage.Extras); }, true, 13, 23);
        }

        /// <summary>
        /// Save headers of the twelve slots, read lazily; a null entry is an empty slot, and a null
        /// array means not read yet.
        /// </summary>
        private SaveHeader[] _headers;

        private void ReadSlots()
        {
            // Reads all twelve slots, although the save page lists only eleven, so the last slot
            // can be loaded here but not written.
            _headers = new SaveHeader[12];
            for (int i = 0; i < _headers.Length; i++)
                _headers[i] = SaveSlots.Header(i);
        }

        /// <summary>
        /// Without headers or for an empty slot, this gives the placeholder text 4073; a saved game
        /// with no name shows blank, otherwise its name in capitals.
        /// </summary>
        private string SlotName(int slot)
        {
            var h = _headers?[slot];
            if (h == null) return Misc(4073);
            return string.IsNullOrEmpty(h.Name) ? "" : h.Name.ToUpperInvariant();
        }

        private void FillSlots()
        {
            bool load = _page == OptionsPage.Load;
            if (_headers == null) ReadSlots();
            Board.PrintAt(0, 0, Misc(load ? 4070 : 4071));
            int items = load ? 12 : 11;
            for (int i = 0; i < items; i++)
            {
                int slot = i;
                string shown = _editSlot == slot ? new string(_editName) : SlotName(slot);
                if (shown.Length > 20) shown = shown.Substring(0, 20);
                string text = $"{i + 1:00}:{shown}";
                if (load)
                    Item(2 + i, 1, text, () => LoadSlot(slot), _headers[slot] != null);
                else
                    Item(2 + i, 1, text, () => { if (_editSlot < 0) BeginEdit(slot); });
            }
            if (_editSlot >= 0)
            {
                Item(15, 0, Misc(4097), CancelEdit, true, 0, 9);
                Item(15, 22, Misc(4098), CommitEdit, true, 22, 23);
            }
            else
                Item(15, 0, Misc(4096), OnBack, true, 0, 9);
        }

        private void LoadSlot(int slot)
        {
            if (_headers?[slot] == null) return;
            // On success nothing more happens here. A failed load rereads the disk so the list
            // matches what is there.
            if (!SaveSlots.Load(App, slot))
            {
                ReadSlots();
                Warp();
            }
        }

        private int _editSlot = -1;
        private int _editCursor;
        private char[] _editName;
        private bool _editTouched;

        /// <summary>
        /// The buffer is always exactly 20 characters, padded with spaces, starting from the shown
        /// name or placeholder, and the caret starts at column 0.
        /// </summary>
        private void BeginEdit(int slot)
        {
            _editSlot = slot;
            _editCursor = 0;
            _editTouched = false;                      // not until the first KEY
            string cur = SlotName(slot).PadRight(20);
            _editName = cur.Substring(0, 20).ToCharArray();
            if (App.Session != null) App.Session.HoldTime = true;
            Warp();
        }

        private void CancelEdit()
        {
            _editSlot = -1;
            ReadSlots();                               // a fresh look at the disk
            Warp();
        }

        /// <summary>
        /// Trailing spaces are trimmed. Edit state is cleared before saving, so a failure leaves
        /// the page in browse mode with fresh headers; a successful save closes the board.
        /// </summary>
        private void CommitEdit()
        {
            if (_editSlot < 0) return;
            int slot = _editSlot;
            string name = new string(_editName).TrimEnd();
            // Nothing typed into an empty slot: do not write the placeholder
            // as its title - an empty slot stays empty
            if (!_editTouched && _headers?[slot] == null) name = "";
            _editSlot = -1;
            if (App.Session == null || !SaveSlots.Save(App, slot, name)) { ReadSlots(); Warp(); return; }
            CloseOptions();
        }

        /// <summary>Keyboard editing of the slot title: allowed characters
        /// overwrite at the caret, Backspace blanks and steps back, the arrow
        /// keys move the caret. Enter writes, Escape or a right click cancels.</summary>
        private bool UpdateEditing(InputState input)
        {
            if (_editSlot < 0) return false;
            bool changed = false;
            foreach (char typed in input.Typed)
            {
                char ch = char.ToUpperInvariant(typed);
                if (!SaveSlots.IsAllowedNameChar(ch)) continue;
                // The first key into an empty slot clears the placeholder
                if (!_editTouched && _headers?[_editSlot] == null)
                    for (int i = 0; i < _editName.Length; i++) _editName[i] = ' ';
                _editTouched = true;
                _editName[_editCursor] = ch;
                _editCursor = Mathf.Min(19, _editCursor + 1);
                changed = true;
            }
            if (input.Backspace)
            {
                _editTouched = true;                   // overwriting starts editing
                // Blanks the character under the caret, not the one before it, then steps back. At
                // column 0 it only blanks.
                _editName[_editCursor] = ' ';
                _editCursor = Mathf.Max(0, _editCursor - 1);
                changed = true;
            }
            if (input.LeftPressed) _editCursor = Mathf.Max(0, _editCursor - 1);
            if (input.RightPressed) _editCursor = Mathf.Min(19, _editCursor + 1);
            // Enter commits with a confirmation sound.
            if (input.Enter) { App.Audio.Play("SOUND/change.raw", 1f); CommitEdit(); return true; }
            if (input.Escape || input.RightDown)
            {
                CancelEdit();                          // right-click cancels, as in the original
                // Cleared so nothing else reading this InputState treats the same press as back.
                input.Escape = false;
                input.RightDown = false;
                return true;
            }
            if (changed) Warp();
            // A click outside the button row is swallowed while editing
            if (input.LeftDown && HoverLine(input) != 15)
            {
                input.LeftDown = false;
                return true;
            }
            return false;
        }

        private void SlotTooltip(InputState input)
        {
            if (_page != OptionsPage.Load || _headers == null) return;
            int i = HoverLine(input) - 2;
            if (i < 0 || i >= _headers.Length || _headers[i] == null) return;
            string info = SaveSlots.InfoText(Assets, _headers[i]);
            if (!string.IsNullOrEmpty(info)) App.Ui.Tooltip.Set(info);
        }

        private void FillLeave()
        {
            Board.PrintAt(0, 0, Misc(4065));
            Board.PrintAt(0, 2, Misc(4061));
            // Drops the session and room state before returning to the main menu.
            Item(4, 0, Misc(4062), () => { App.Session = null; App.Rooms.Reset(); App.Screens.Set(new MainMenuScreen()); });
            Item(5, 0, Misc(4063), () => Go(OptionsPage.Start));
        }

        /// <summary>
        /// Order matters. Planes pump first, then the slider-drag check runs, which may return
        /// early. Next a press position is recorded, the slot editor takes its turn, and only then
        /// the base menu and the tooltip.
        /// </summary>
        public override void Update(InputState input, float dt)
        {
            PumpPlanes(input, dt);
            // Dragging into a different slider cell acts as a fresh press there,
            // so the value and sample follow the mouse.
            if (_page == OptionsPage.Sound && input.LeftHeld && !input.LeftDown)
            {
                int drag   = HoverLine(input), dragCol = HoverColumn(input);
                if (drag >= 9 && drag <= 13 && dragCol >= 15 && dragCol <= 22
                    && (drag != _dragLine || dragCol != _dragCol))
                {
                    _dragLine = drag;
                    _dragCol  = dragCol;
                    input.LeftDown = true;
                    base.Update(input, dt);
                    input.LeftDown = false;      // it was a fresh press, not the release
                    return;
                }
            }
            if (input.LeftDown)
            {
                _dragLine = HoverLine(input);
                _dragCol  = HoverColumn(input);
            }
            // While editing consumes input, only the board animation advances; menu items get no
            // update.
            if (UpdateEditing(input)) { Board.Update(dt); return; }
            base.Update(input, dt);
            SlotTooltip(input);
        }

        public override void Draw(Render.Screen2D s)
        {
            // In-game the screen is filled black first, so nothing drawn underneath shows through.
            if (_inGame) s.FillRect(new RectInt(0, 0, s.Width, s.Height), Color.black);
            base.Draw(s);
            // The entry caret: blinking 3px bar under the focused character
            if (_editSlot >= 0 && (int)(Time.unscaledTime * 3f) % 2 == 0)
                s.FillRect(new RectInt(OX + 129 + 16 * (_editCursor + 4), 63 + 22 * (_editSlot + 2) + 19, 15, 3), Color.white);
        }
    }
}
