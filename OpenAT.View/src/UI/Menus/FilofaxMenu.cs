using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI.Menus
{
    /// <summary>
    /// MEN_Filo.cs: MEN_AdressList / MEN_TelefonList. Close the popup and walk to the
    /// chosen room — or, in a phone book, place a PhoneCall. Entries whose room is −1
    /// are the ones not printed; the one at 254 or 117 opens a list.
    /// </summary>
    public sealed class FilofaxMenu : PopupMenu
    {
        /// <summary>0 = telephone book, 1 = address book.</summary>
        public readonly int Mode;

        public FilofaxMenu(int mode)
        {
            Mode = mode;
        }

        /// <summary>
        /// Mode 1 reads the address-book library; any other value, including 0, reads the telephone
        /// one.
        /// </summary>
        string Lib => Mode == 1 ? "gli/adressen.gli" : "gli/telefons.gli";

        public override int Type => MenuIds.Filofax;

        public override Vector2Int Size => Mode == 1 ? new Vector2Int(204, 239) : new Vector2Int(204, 210);
        public override Vector2Int? FixedPos => Mode == 1 ? new Vector2Int(218, 100) : new Vector2Int(218, 115);

        public override Texture Background => Assets.Texture(Lib, "BLOCK");

        /// <summary>TRAUMHOUSES / TELHOUSES — entry → room. 254 and 117 are special.</summary>
        public static readonly int[] DirectoryRooms =
            { 111, 104, 112, 100, 10, 80, 107, 121, 105, 101, 103, 102, 115, 11, 84, 85, 109, 110 };

        /// <summary>TELEFONHOUSES → MEN_TELPHONE, and which Std entry names it.</summary>
        public static readonly (int Room, int NameId)[] PhoneEntries =
        {
            (104, 11), (100, 9), (100, 8), (107, 12), (105, 13), (102, 10),
            (115, 18), (11, 0), (11, 1), (109, 15), (110, 14),
            (-1, -1), (254, -1), (117, -1),
        };

        int Count => Mode == 1 ? DirectoryRooms.Length : PhoneEntries.Length;

        /// <summary>
        /// Rooms 10 and 11 exist once per player; the local player's copy is used.
        /// </summary>
        int RoomOf(int i)
        {
            // Row index i maps directly into the table for the current mode, so it must stay below
            // Count.
            int room = Mode == 1 ? DirectoryRooms[i] : PhoneEntries[i].Room;
            int me = App.Session?.World.LocalPlayer ?? 0;
            // Rooms 10 and 11 shift by ten per player slot: with local player 2, room 11 becomes
            // 31. A missing session counts as player 0.
            if (room is 10 or 11) room += 10 * me;
            return room;
        }

        bool Listed(int i)
        {
            int room = RoomOf(i);
            // A room of −1 marks a row that is never listed, so it can neither be drawn nor
            // clicked.
            if (room < 0) return false;
            // 254 and 117 open lists rather than rooms, so they are listed without a visit check.
            return room is 254 or 117 || App.Rooms.WasVisited(room);
        }

        public override void Update(InputState input, Vector2Int l)
        {
            // Pad targets are registered before the pointer bounds check, so every listed row
            // stays reachable even when the pointer is outside the block.
            for (int i = 0; i < Count; i++) if (Listed(i)) PadTarget(32, 4 + 13 * i, 204, 16 + 13 * i);

            if (l.x < 32 || l.x > 204 || l.y < 4 || l.y > Size.y - 1) return;
            // Rows are 13 pixels apart starting at y = 4: y = 30 gives (30 − 4) / 13 = row 2.
            int i2 = (l.y - 4) / 13;
            if (i2 >= Count || !Listed(i2)) return;

            App.Ui.Cursor = CursorLook.Hot;
            if (!input.LeftDown) return;

            int room = RoomOf(i2);
            if (Mode == 1)
            {
                Close();
                if (Walk != null) Walk(App, room);
                else App.Rooms.WalkTo(room);
            }
            else if (room == 254 || room == 117)
            {
                if (OpenList != null)
                {
                    // Host is read before Close, and that saved value is what OpenList receives.
                    var host = Host; Close();
                    OpenList(App, host, room);
                }
            }
            else
            {
                Close();
                // NameId indexes PhoneEntries directly, which is valid only because this branch
                // runs only in phone mode.
                if (Call != null) Call(App, room, PhoneEntries[i2].NameId);
                else App.Rooms.PhoneCall(PhoneEntries[i2].NameId);
            }
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            var small = Kit.SmallBlack;                              //FILOFONT
            // The clip keeps rows from drawing past the background height, which is 239 or 210
            // depending on mode.
            s.PushClip(new RectInt(x, y, 204, Size.y));
            for (int i = 0; i < Count; i++)
            {
                if (!Listed(i)) continue;
                if (l.x >= 32 && l.y >= 4 + 13 * i && l.y < 17 + 13 * i)
                    HoverBand(s, new RectInt(x + 32, y + 4 + 13 * i, 172, 15));
                // Label ids are 1000 + row in the address book and 2000 + row in the phone book,
                // so the text order must follow the table order.
                small.Draw(s, x + 34, y + 7 + 13 * i, Std("Filo", (Mode == 1 ? 1000 : 2000) + i));
            }
            s.PopClip();
        }

        /// <summary>Set by the game. Default: just walk.</summary>
        public static System.Action<GameApp, int> Walk;
        /// <summary>
        /// Call receives the room and the name id. When it is unset, only the name id reaches
        /// PhoneCall.
        /// </summary>
        public static System.Action<GameApp, int, int> Call;
        /// <summary>
        /// When OpenList is unset, clicking a 254 or 117 row does nothing and the popup stays open.
        /// </summary>
        public static System.Action<GameApp, MenuHost, int> OpenList;
    }
}
