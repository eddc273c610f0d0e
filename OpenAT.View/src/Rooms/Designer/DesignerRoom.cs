/*
 * Builds five looping figures once in OnCreate, then advances them together in Animate and paints
 * them in DrawRoom, all offset by the room scroll RX. Hotspots maps screen rectangles to two click
 * ids, and OnClick turns those into a dialog with Stan or a move to the editor room. The ambient
 * loop started on entry is kept in a field so that leaving the room can stop it.
 */
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;


namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The drafting board (room 125, <c>room/designer.gli</c>).
    ///
    /// Stan sits behind the board and answers a click with a dialog; the
    /// board itself leads to room 124. Bat, the worker, the blender and the
    /// legs are animated around them.
    /// </summary>
    [Room(RoomIds.Designer)]
    [Screens.ScreenName("designer")]
    public sealed class DesignerRoom : RoomScreen
    {
        private const string Lib = "room/designer.gli";

        /// <summary>
        /// Click ids shared by Hotspots and OnClick.
        /// </summary>
        private const int ClickStan = 10;
        private const int ClickBoard = 12;

        private SmackerPerson _stan;
        private SmackerPerson _bat;
        private SmackerPerson _worker;
        private SmackerPerson _blender;
        private SmackerPerson _leg;
        /// <summary>
        /// Set only while the ambience loop is playing; it is null otherwise.
        /// </summary>
        private AudioSource _loop;

        protected override string Library => Lib;
        protected override string Background => "DESIGNER";

        /// <summary>Stan consults the board.</summary>
        protected override int DefaultDialogPartner => Talkers.Designer;

        protected override void OnCreate()
        {
            // Every Stan clip uses the same origin so that switching between clips does not shift
            // him. The other figures use their own fixed positions.
            int ox = 198, oy = 18;   // the seated figures

            // 26 Stan.
            _stan = new SmackerPerson(Assets, App.Audio, 0);
            _stan.Clip(0, "DeManW.smk", ox, oy, Mood.Idle,
                "A9:0 E1:1 E1:2 A1:3 A1:4 A1:5", 1, 1, ClickStan, ClickStan);
            _stan.Clip(1, "DeManW.smk", ox, oy, Mood.Listening,
                "A9:1 E5:2 E5:0", 1, 1, 50, 50);
            _stan.Clip(2, "DeManS.smk", ox, oy, Mood.Talking,
                "A9:2 E1:1 E1:0");
            _stan.Clip(3, "DeManSh.smk", ox, oy, Mood.Idle, "A9:0", 1, 1, 0, 0, false);
            _stan.Clip(4, "DeManFl.smk", ox, oy, Mood.Idle, "A9:0", 1, 1, 0, 0, false);
            _stan.Clip(5, "DeManCo.smk", ox, oy, Mood.Idle, "A9:0", 1, 1, 0, 0, false);

            // 27 Bat, over his workbench.
            _bat = new SmackerPerson(Assets, App.Audio, 0);
            _bat.Clip(0, "DeBatW.smk", 0, 13, Mood.Idle, "A9:0 A1:1", 1, 1, 50, 190);
            _bat.Clip(1, "DeBat.smk", 0, 13, Mood.Idle, "A9:0");

            // The worker under the legs.
            _worker = new SmackerPerson(Assets, App.Audio, 0);
            _worker.Clip(0, "DeWorker.smk", 330, 262, Mood.Idle, "A9:0 A1:1", 1, 1, 0, 0);
            _worker.Clip(1, "DePlane.smk", 330, 262, Mood.Idle, "A9:0");

            // The blender.
            _blender = new SmackerPerson(Assets, App.Audio, 0);
            _blender.Clip(0, "DeBatW.smk", 337, 92, Mood.Idle, "A9:0 A1:1", 1, 1, ClickStan, 90);
            _blender.Clip(1, "DeBlnder.smk", 337, 92, Mood.Idle, "A9:0", 1, 1,
                ClickStan, 90);

            // The legs.
            _leg = new SmackerPerson(Assets, App.Audio, 0);
            _leg.Clip(0, "DeLeg.smk", 435, 222, Mood.Idle, "A9:1", 1, 1, ClickStan, ClickStan);
            _leg.Clip(1, "DeLegW.smk", 435, 222, Mood.Idle, "A9:1 A2:0", 1, 1, ClickStan, 90);
        }

        protected override void OnRoomEnter()
        {
            // The room sound plays whenever ambience is on.
            if (PlayerPrefs.GetFloat("OpenAT.AmbienceVolume", 1f) > 0f)
                _loop = App.Audio.PlayLoop("SOUND/design.raw", 0.6f);
        }

        protected override void OnLeaveRoom()
        {
            // _loop is null when ambience was off on entry, so there is nothing to stop.
            if (_loop != null)
            {
                App.Audio.StopLoop(_loop);
                // Cleared so that a later leave without a new loop does not stop it twice.
                _loop = null;
            }
        }

        /// <summary>
        /// Only the designer talker gets an animated face; any other talker gets null.
        /// </summary>
        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
            => talker == Talkers.Designer ? _stan : null;

        public override void Animate(float dt)
        {
            _stan.Update(dt);
            _bat.Update(dt);
            _worker.Update(dt);
            _blender.Update(dt);
            _leg.Update(dt);
        }

        protected override void Hotspots(InputState input)
        {
            // The board and Stan rectangles overlap where x is 200–250 and y is 112–307, and the
            // exit lies inside Stan's rectangle. Which id a click there gets depends on how Hot
            // and Exit resolve overlaps.
            Hot(43, 112, 250, 307, ClickBoard);
            Hot(200, 26, 354, 341, ClickStan);
            Exit(296, 240, 361, 337);
        }

        protected override void OnClick(int id)
        {
            switch (id)
            {
                case ClickStan:
                    // Dialog parameter 1000 selects the opening branch of the designer's script.
                    StartDialog(Talkers.Designer, DialogMedium.Air, 1000);
                    break;
                case ClickBoard:
                    App.Rooms.Enter(RoomIds.Editor);
                    break;
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            // Clip positions are relative to the room, so RX shifts every figure with the scrolled
            // background.
            int ox = RX;
            _bat.Draw(s, ox, 0);
            _worker.Draw(s, ox, 0);
            _leg.Draw(s, ox, 0);
            _blender.Draw(s, ox, 0);
            // Stan is drawn last, so he is painted over the other figures.
            _stan.Draw(s, ox, 0);
        }
    }
}
