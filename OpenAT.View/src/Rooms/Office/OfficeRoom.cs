/*
 * Runs one of the four player offices: it builds the owner's animated figure from numbered clips,
 * registers clickable areas, reacts to clicks and draws the room's overlays. Letter reading and
 * phone use follow the same sequence. A click sets a flag and asks the figure for a mood, then a
 * clip's end callback opens the menu only if that flag is still set, and the menu's Closed
 * callback clears the flag and sends the figure back to idle. The kerosene popup, the
 * call-it-a-day request, and the globe and plane screens open straight from OnClick.
 */
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Mail;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Office
{
    /// <summary>
    /// A player's office (rooms 10, 20, 30 and 40). The owner follows from the room id;
    /// outside that range it is the local player.
    /// </summary>
    [Room(RoomIds.OfficeA)]
    [Room(RoomIds.OfficeB)]
    [Room(RoomIds.OfficeC)]
    [Room(RoomIds.OfficeD)]
    [Screens.ScreenName("office")]
    public sealed class OfficeRoom : RoomScreen
    {
        private const int ClickGlobe = 10;   // the galaxy screen
        private const int ClickKerosene = 11;   // the oil menu
        private const int ClickCoat = 12;   // call it a day in the afternoon
        private const int ClickLetters = 13;   // the in-tray
        private const int ClickPhone = 14;   // the phone book
        private const int ClickPlanes = 15;   // the network screen

        /// <summary>
        /// Compared by player index; Owner and Local both fall back to the session's local player,
        /// or 0 without a session.
        /// </summary>
        public override bool IsOwnOffice => Owner == Local;

        private int Owner
        {
            get
            {
                // Office ids map to players by tens; for a room id of 30 this gives 30 / 10 - 1 =
                // 2.
                return RoomId >= RoomIds.OfficeA && RoomId <= RoomIds.OfficeD
                    ? RoomId / 10 - 1
                    : App.Session?.World.LocalPlayer ?? 0;
            }
        }
        private int Local => App.Session?.World.LocalPlayer ?? 0;
        /// <summary>
        /// The owner index picks the letter suffix, e.g. owner 2 gives room/buero_c.gli.
        /// </summary>
        private string Lib => "room/buero_" + (char)('a' + Owner) + ".gli";

        /// <summary>
        /// The owner's figure; Hotspots and Animate test its clip numbers through ActiveClip.
        /// </summary>
        private SmackerPerson _me;
        private SmackerPerson _clock; // office 2 only
        /// <summary>
        /// These flags record that a click asked for the phone or the letters; the clip end
        /// callbacks check them, so a clip reached any other way opens no menu.
        /// </summary>
        private bool _onPhone;
        private bool _reading;

        protected override string Library => Lib;
        protected override string Background => "BUERO";

        protected override void OnCreate()
        {
            LetterMailbox.Attach(App);

            int n = Owner + 1;
            // Clip names carry the player number 1 to 4, e.g. owner 0 uses PL1Wait.smk.
            string P(string s) => "PL" + n + s + ".smk";

            _me = new SmackerPerson(Assets, App.Audio);
            _me.Clip(0, P("Wait"), 40, 150, Mood.Idle, "A9:0 A1:1 A1:2 A1:3 E1:4 E1:7", 1, 1, 10, 30, true);
            _me.Clip(1, P("Blat"), 40, 150, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "PL" + n + "BLAT.raw");
            _me.Clip(2, P("Scri1"), 40, 150, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "pl" + n + "scri1.raw");
            _me.Clip(3, P("Scri2"), 40, 150, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "pl" + n + "scri2.raw");
            _me.Clip(4, P("Brief"), 40, 150, Mood.Letter, "A1:5", 1, 1, 0, 0, false)
                .OnEnd = OpenLetters; // the in-tray opens on the clip's last frame
            _me.Clip(5, P("BrifW"), 40, 150, Mood.Letter, "A9:5 E1:6", 1, 1, 0, 0, true); // waits while the folder is open
            _me.Clip(6, P("BrifZ"), 40, 150, Mood.Idle, "A1:0");
            _me.Clip(7, P("Telef"), 40, 150, Mood.Listening, "A1:8", 1, 1, 0, 0, false, "pl" + n + "telef.raw")
                .OnEnd = OpenPhoneBook; // the phone book opens on the clip's last frame
            _me.Clip(8, P("TeleW"), 40, 150, Mood.Listening, "A9:8 E1:9 E1:10", 1, 1, 0, 0, true);
            _me.Clip(9, P("TeleR"), 40, 150, Mood.Talking, "A9:9 E1:8 E1:10", 1, 1, 0, 0, true);
            _me.Clip(10, P("TeleZ"), 40, 150, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "pl" + n + "telez.raw");

            if (Owner == 1) // only the second office carries its own wall clock
            {
                _clock = new SmackerPerson(Assets, App.Audio);
                _clock.Clip(0, "Uhr.smk", 420, 109, Mood.Idle, "A1:0", 1, 1, 0, 0, true, "Uhr.raw");
            }
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
        {
            return null; // the office has no dialogs
        }

        protected override void OnRoomEnter()
        {
            var me = App.Session;
            if (me == null)
                return;
            _ = me.World.Clock.Date;

        }


        /// <summary>
        /// Asks the installed letters source, so every call builds or revalidates the cached
        /// in-tray; it controls both the letters hotspot and the letters texture.
        /// </summary>
        private bool HasLetters => App.Session != null && LettersMenu.Source(App.Session.Local).Count > 0;

        private bool HasPlanes => App.Session != null && App.Session.Local.Planes.Count > 0;

        private void OpenLetters()
        {
            if (!_reading)
                return;
            var menu = new LettersMenu();
            // Closing the in-tray clears the reading flag and returns the figure to idle.
            menu.Closed = () =>
            {
                _reading = false;
                _me.SetDesired(Mood.Idle, Mood.None, Mood.None);
            };
            Menus.Open(menu, new Vector2Int(379, 382), 0.1f);
        }

        private void OpenPhoneBook()
        {
            if (!_onPhone)
                return;
            var menu = new FilofaxMenu(2);
            // If a call is still running when the phone book closes, the figure stays at the
            // phone; Animate returns it to idle later, once the call has ended.
            menu.Closed = () =>
            {
                if (App.Rooms.Phone == null)
                {
                    _onPhone = false;
                    _me.SetDesired(Mood.Idle, Mood.None, Mood.None);
                }
            };
            Menus.Open(menu, new Vector2Int(363, 321), 0.1f);
        }

        public override void Animate(float dt)
        {
            _me.Update(dt);
            _clock?.Update(dt);

            // the call has ended while still bent over the phone and no menu is open
            if (_onPhone && !Menus.IsOpen && App.Rooms.Phone == null && _me.ActiveClip == 8)
            {
                _onPhone = false;
                _me.SetDesired(Mood.Idle, Mood.None, Mood.None);
            }
        }

        protected override void Hotspots(InputState input)
        {
            if (_me.ActiveClip == 6) // BrifZ: no other input is taken
            {
                return;
            }
            // The planes hotspot exists only while the local player owns at least one plane, and
            // the letters hotspot only while the tray is non-empty.
            if (HasPlanes)
                Hot(396, 279, 490, 359, ClickPlanes, 4402);
            Hot(322, 302, 432, 368, ClickPhone, 4405);
            if (HasLetters)
                Hot(318, 368, 450, 431, ClickLetters, 4404);
            // The coat rectangle depends on whether the local player index is 0, not on the office
            // owner.
            if (Local == 0)
                Hot(396, 42, 533, 173, ClickCoat, 4403);
            else
                Hot(454, 102, 524, 266, ClickCoat, 4403);
            Hot(301, 66, 416, 160, ClickKerosene, 4401);
            Hot(275, 162, 386, 236, ClickGlobe, 4400);
            Exit(535, 52, 639, 292);
        }

        protected override void OnClick(int id)
        {
            switch (id)
            {
                case ClickGlobe:
                    App.Rooms.Enter(RoomIds.Globe);
                    break;
                case ClickKerosene:
                    Menus.Open(new KeroseneMenu(), new Vector2Int(357, 107), 0.1f);
                    break;
                case ClickCoat:
                    // Outside the afternoon the click does nothing; confirming the request runs
                    // GameFlow.CallItADay.
                    if (Clock != null && Clock.State == DayState.Afternoon)
                        Menus.Open(RequestMenu.Create(RequestMenu.CallItADay, null, ()
                            => GameFlow.CallItADay(App), null), new Vector2Int(480, 170), 0.17f);
                    break;
                case ClickLetters:
                    // The letters menu is not opened here; it waits for the letter clip's end
                    // callback, which checks _reading.
                    _reading = true;
                    _me.SetDesired(Mood.Letter, Mood.None, Mood.None);
                    break;
                case ClickPhone:
                    _onPhone = true;
                    _me.SetDesired(Mood.Listening, Mood.None, Mood.None);
                    break;
                case ClickPlanes:
                    App.Rooms.Enter(RoomIds.PlaneProps);
                    break;
            }
        }

        public override void UseItem(int slot, int item)
        {
            // using the phone picks it up unless a dialog or menu is open
            if (item == OpenAT.Sim.Items.ItemId.Filofax && !IsDialogOpen && !Menus.IsOpen)
            {
                _onPhone = true;
                _me.SetDesired(Mood.Listening, Mood.None, Mood.None);
            }
            else
                base.UseItem(slot, item);
        }

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;
            _clock?.Draw(s, ox);

            s.Draw(Assets.Texture(Lib, "DOOR_O"), ox + 521, 53);
            s.Draw(Assets.Texture(Lib, "DOOR_T"), ox + 542, 67, new Color32(255, 255, 255, 140));

            if (App.Session != null && (App.Session.Local.SecurityFlags & 32) != 0)
                s.Draw(Assets.Texture(Lib, "NOSABO"), ox + 390, 309);

            if (HasLetters)
                s.Draw(Assets.Texture(Lib, "LETTERS"), ox + 351, 390);

            // The figure is drawn after the props so it stands in front of them, and before the
            // dark overlay so state 3 covers it as well.
            _me.Draw(s, ox);

            // office state 3: the darkened image of the same room covers the scene
            var w = App.Session?.World;
            if (w != null && w.Players[Owner].OfficeState == 3)
            {
                s.Draw(Assets.Texture("room/buerodrk.gli", "BUERO"), ox, 0);
                // When the room is drawn with a horizontal offset, the strips left and right of
                // the canvas are also shaded with translucent black.
                if (ox > 0)
                {
                    s.FillRect(new RectInt(0, 0, ox, CanvasHeight), new Color32(0, 0, 0, 160));
                    s.FillRect(new RectInt(ox + CanvasWidth, 0, ox, CanvasHeight),
                        new Color32(0, 0, 0, 160));
                }
            }
        }
    }
}
