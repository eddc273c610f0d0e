using System.Collections.Generic;
using System.Linq;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Framework
{
    /// <summary>
    /// The "lobby" screen (Tool base 5000) — a placeholder for now.
    /// A bar of menu entries: visit departments, or use the phone in the hallway.
    /// </summary>
    [OpenAT.View.Screens.ScreenName("lobby")]
    public sealed class LobbyScreen : GameScreen, IStatusBarHost
    {
        private OpenAT.View.UI.Menus.MenuHost _menus;
        private readonly OpenAT.View.UI.StatusBar _bar = new OpenAT.View.UI.StatusBar();

        // the rooms the player may enter from the bar
        private List<int> _rooms;

        // the talkers that can be reached by phone
        private List<int> _phone;

        /// <summary>
        /// Rooms come first and phone entries after them, so a row below _rooms.Count is a room and
        /// the rest index _phone at row - _rooms.Count.
        /// </summary>
        private int Rows => _rooms.Count + _phone.Count;
        public OpenAT.View.UI.Menus.MenuHost Menus => _menus;
        public bool IsDialogOpen => false;
        public int CanvasX => OX;

        public override void OnEnter()
        {
            // The session is ensured before reading LocalPlayer; without one, player 0's office
            // and personnel room are the ones listed.
            App.EnsureSession();
            _menus = new OpenAT.View.UI.Menus.MenuHost(App, () => OX);

            // The room filter drops ids ending in 1 up to 41 unless it is the player's own
            // personnel room, and every office but the player's own.
            int me = App.Session?.World.LocalPlayer ?? 0;
            _rooms = RoomRegistry.Ids
                // every room but the airport; of the offices and personnel rooms only the player's own
                .Where(id => id != 1 && (!RoomIds.IsOffice(id) || id == RoomIds.OfficeOf(me))
                             && (id % 10 != 1 || id > 41 || id == RoomIds.PersonalOf(me)))
                // the rooms from 1000 up first, the others after them
                .OrderBy(id => id >= 1000 ? 0 : 1).ThenBy(id => id).ToList();
            // each talker with a room and a phone bubble
            _phone = new List<int>();
            // Talker ids 0 to 26 are probed; a talker is listed only when it has a room, a phone
            // bubble and a registered room screen.
            for (int i = 0; i < 27; i++)
            {
                var info = Talkers.Get(i);
                if (info == null || info.Room < 0 || info.PhoneBubblePos == null || !RoomRegistry.Has(info.Room)) continue;
                _phone.Add(i);
            }
        }

        /// <summary>Opens the Filofax (item 2) or the directory (item 1) at the item's slot.</summary>
        public void UseItem(int slot, int item)
        {
            // Both items open the same menu at the same place; only the page passed to FilofaxMenu
            // differs, 1 for item 2 and 2 for item 1.
            if (item == 2)
                _menus.Open(new FilofaxMenu(1), new Vector2Int(248 + 60 * slot, 446), 0.17f, true);
            if (item == 1)
                _menus.Open(new FilofaxMenu(2), new Vector2Int(248 + 60 * slot, 446), 0.17f, true);
        }

        /// <summary>The bar row a screen position falls into, 22px tall, under the header (-1 outside).</summary>
        private int Row(Vector2Int m)
        {
            int rx = m.x - OX; // the screen is built for a 640-wide airport
            int y = m.y;
            // Rows are hit only in the 280px column from x 180 to 460 and from y 100 down, so the
            // mouse at y 144 gives row (144 - 100) / 22 = 2.
            if (rx < 180 || rx > 460 || y < 100) return -1;
            int row = (y - 100) / 22;
            // A position below the last row returns -1, so a click there enters nothing.
            return row < Rows ? row : -1;
        }

        public override void Update(InputState input, float dt)
        {
            // The advisors take input only while no menu is open, so a click goes to the menu
            // first.
            App.Advisors.Update(dt, OX, input, !_menus.IsOpen);
            _menus.Animate(dt);
            // An open menu takes the whole frame; the bar, the option keys and the room rows are
            // not handled under it.
            if (_menus.IsOpen) { _menus.Update(input, dt); return; }
            // The status bar gets the click before the rows, so a click it consumes never enters a
            // room.
            if (_bar.Update(this, input)) return;
            if (input.Escape || input.F2) { App.OpenOptions(OptionsPage.Start); return; }
            int row = Row(input.Mouse);
            if (row >= 0)
            {
                App.Ui.Cursor = CursorLook.Hot;
                if (input.LeftDown)
                {
                    // Enter and PhoneCall return false when the room is already queued, the queue
                    // is full or the talker can't be reached; the lobby then stays as it is.
                    if (row < _rooms.Count)
                        App.Rooms.Enter(_rooms[row]);
                    else
                        App.Rooms.PhoneCall(_phone[row - _rooms.Count]);
                }
            }
        }

        public override void Draw(Screen2D s)
        {
            // placeholder background – a dark strip over the 440px scene area
            s.FillRect(new RectInt(0, 0, s.Width, 440), new Color32(24, 30, 40, 255));

            var font = App.Ui.Kit.BigGrey;
            font.Draw(s, OX + 320, 50, "OpenAT - airport placeholder", TextAlign.Center);
            Vector2Int mouse = App.InputNow.Mouse;
            for (int i = 0; i < Rows; i++)
            {
                int y = 100 + 22 * i;
                // The highlight uses the same Row test as Update, so the lit row is the one a
                // click would enter.
                if (Row(mouse) == i)
                    s.FillRect(new RectInt(OX + 180, y - 2, 280, 22), new Color32(32, 255, 100, 60));
                // Room names fall back from the mod name to the Tool text (5000 + id) to "Room
                // id"; phone names fall back from the Filo text to the talker's own name.
                string text = i < _rooms.Count
                    ? DialogText.Format(OpenAT.View.Modding.ModBoot.RoomName(_rooms[i])
                          ?? Assets.StdText.Get("Tool", 5000 + _rooms[i]) ?? $"Room {_rooms[i]}",
                          App.Session?.Local.Airline)
                    : "Phone: " + (Assets.StdText.Get("Filo", 2000
                          + System.Array.FindIndex(FilofaxMenu.PhoneEntries, e => e.Item2 == _phone[i - _rooms.Count])) ?? Talkers.Get(_phone[i - _rooms.Count]).Name);
                font.Draw(s, OX + 200, y, text, TextAlign.Left);
            }
            // The bar, then the menus, then the advisors are drawn last so that they lie over the
            // rows.
            _bar.Draw(s, this, App.InputNow);
            _menus.Draw(s, App.InputNow);
            App.Advisors.Draw(s, OX);
        }
    }
}
