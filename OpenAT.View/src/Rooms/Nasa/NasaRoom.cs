// The NASA office (room 115).
using System;
using System.Linq;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Items;
using OpenAT.Sim.Staff;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Nasa
{
    /// <summary>
    /// Holds two figures: _man, steered by TipNow, which NasaDialog sets after a purchase, and
    /// _case, steered by _alien, which a frame of _man's clip 15 sets.
    /// </summary>
    [Room(RoomIds.Nasa), ScreenName("nasa")]
    public sealed class NasaRoom : RoomScreen
    {
        protected override string Library => "room/nasa.gli";
        protected override string Background => "NASA";
        protected override int DefaultDialogPartner => Talkers.Nasa;

        private SmackerPerson _man;
        private SmackerPerson _case;
        private const int ClickMan = 10;


        protected override void OnCreate()
        {
            const int x = 210, y = 140;
            _man = new SmackerPerson(Assets, App.Audio, 0);

            // A local function, so each Decide reads the current TipNow rather than its value when
            // the clips were built.
            int tip(){return TipNow;}

            _man.Clip(0, "LE_RedeW.smk", x, y, Mood.Talking, "A1:7", waitMin: 2, waitMax: 2);
            _man.Clip(1, "LE_WaitK.smk", x, y, Mood.Idle, "A1:14", canCancel: true);
            _man.Clip(2, "LE_lock.smk", x, y, Mood.Idle, "A1:14");
            _man.Clip(3, "LE_strck.smk", x, y, Mood.Idle, "A1:4");
            _man.Clip(4, "LE_strkW.smk", x, y, Mood.Idle, "A1:5", waitMin: 20, waitMax: 90, canCancel: true);
            _man.Clip(5, "LE_strkZ.smk", x, y, Mood.Idle, "A1:14");
            _man.Clip(6, "LE_turn.smk", x, y, Mood.Idle, "A9:7 E1:7 E1:9 E1:13");
            _man.Clip(7, "LE_RedeW.smk", x, y, Mood.Listening, "A9:7 A2:8 E1:9 E1:10 E1:11 E1:13 A1:15",
                waitMin: ClickMan, waitMax: ClickMan, canCancel: true).Decide = tip;
            _man.Clip(8, "LE_RedeK.smk", x, y, Mood.Listening, "A9:7 E1:9 E1:13", canCancel: true).Decide = tip;
            for (int i = 0; i < 3; i++)
                _man.Clip(9 + i, "LE_Rede" + (char)('A' + i) + ".smk", x, y, Mood.Talking,
                    "A4:9 A4:10 A4:11 E1:13 E1:7", canCancel: true).Decide = tip;
            _man.Clip(12, "LE_taste.smk", x, y, Mood.Listening, "A9:7 E1:9 E1:13")
                .OnStart = () =>
                { TipNow = -1; };
            _man.Clip(13, "LE_TurnZ.smk", x, y, Mood.Idle, "A9:14");
            _man.Clip(14, "LE_Wait.smk", x, y, Mood.Idle, "A9:14 A2:1 A1:2 A1:3 E1:6",
                waitMin: ClickMan, waitMax: ClickMan, canCancel: true);
            _man.Clip(15, "LE_taste.smk", x, y, Mood.Listening, "A9:7 E1:9 E1:13")
                .OnFrame = f => { if (f == 6) _alien = 1; };

            _case = new SmackerPerson(Assets, App.Audio, 0);
            _case.Clip(0, "Chick_.smk", 445, 175, Mood.Idle, "A1:0", canCancel: true).Decide = () => _alien;
            _case.Clip(1, "Alien_.smk", 445, 175, Mood.Idle, "A9:0", canCancel: true)
                .OnStart = () => _alien = -1;
        }

        protected override void OnRoomEnter()
        {
            _loop = App.Audio.PlayLoop("SOUND/funk.raw", 0.4f);
            StartDialog(Talkers.Nasa, DialogMedium.Air, 0);
        }

        /// <summary>
        /// Kept so OnLeaveRoom can stop the loop it started.
        /// </summary>
        private AudioSource _loop;

        protected override void OnLeaveRoom()
        {
            // The loop is stopped and the field cleared even if it is already null, and both
            // figures are disposed on leaving.
            if (_loop != null) App.Audio.StopLoop(_loop);
            _loop = null;
            _man.Dispose();
            _case.Dispose();
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
            => talker == Talkers.Nasa ? _man : null;

        public override void Animate(float dt)
        {
            _man.Update(dt);
            _case.Update(dt);
        }

        protected override void Hotspots(InputState input)
        {
            Hot(197, 140, 398, 377, ClickMan, 0);      // the man himself
            // The exit spans the bottom of the room down to the canvas edge.
            Exit(195, 373, 424, CanvasHeight);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickMan)
                StartDialog(Talkers.Nasa, DialogMedium.Air, 1);
        }

        protected override void Leave()
        {
            var session = App.Session;
            if (session != null && !session.Local.TalkedToNasa
                && session.World.Execute(new NasaFarewellCommand(session.Local.Index)).Ok)
            {
                StartDialog(Talkers.Nasa, DialogMedium.Air, 2);
                App.Advisors.HidePlayer = true;
                return;
            }
            base.Leave();
        }

        /// <summary>
        /// Bypasses the Leave override, so the farewell check is not run a second time.
        /// </summary>
        internal void LeaveNow() => base.Leave();

        /// <summary>
        /// -1 when idle. Internal so NasaDialog.Buy can set it after a purchase.
        /// </summary>
        internal int TipNow = -1;
        private int _alien = -1;

        protected override void DrawRoom(Render.Screen2D s)
        {
            // The case is drawn first so the man overlaps it.
            _case.Draw(s, RX, 0);
            _man.Draw(s, RX, 0);
        }
    }
}
