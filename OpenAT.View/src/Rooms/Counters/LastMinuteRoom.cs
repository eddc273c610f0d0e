/*
 * Runs the last-minute passenger counter on the shared order-counter base, with three animated
 * figures and cards over them. The clerk's clips drive the others through callbacks: one toggles
 * the monitor, and the button clip sends the crane toward the side it is not on. The clerk then
 * waits in a clip whose Decide returns -1 until the crane reports arrival. _craneLeft and
 * _craneArrived carry this state between the clerk's and crane's clips. Clicks only take offers or
 * use tabs.
 */
using OpenAT.Sim;
using OpenAT.Sim.Contracts;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.Render;
using OpenAT.View.Screens;
using UnityEngine;
using OpenAT.View.Boot;

// The last-minute counter: a clerk at the desk, a crane moving between its
// left and right positions when she presses the button, and a monitor.

namespace OpenAT.View.Rooms.Counters
{
    [Room(RoomIds.LastMinute)]
    [ScreenName("lastminute")]
    public sealed class LastMinuteRoom : OrderCounterRoom
    {
        private static readonly Vector2Int[] Pos = {
            V(66, 79), V(126, 212), V(145, 116), V(33, 250), V(128, 289), V(15, 150),
        };
        private SmackerPerson _girl;
        private SmackerPerson _crane;
        private SmackerPerson _monitor;
        /// <summary>
        /// Set by whichever crane move clip last finished, and read when the button is pressed to
        /// choose the next move.
        /// </summary>
        private bool _craneLeft;
        /// <summary>
        /// Cleared when a move starts, and set at frame 21 or at the end of a move. The clerk's
        /// waiting clip reads it.
        /// </summary>
        private bool _craneArrived;

        protected override string Library => "room/lastmin.gli";
        protected override string Background => "LASTMIN";
        protected override OfferBoard Board => OfferBoard.LastMinute;

        private static Vector2Int V(int x, int y) => new Vector2Int(x, y);

        protected override Vector2Int[] SlotPos => Pos;
        protected override Vector2Int TipPos => new Vector2Int(300, 125);
        /// <summary>
        /// Opening hours come from CounterHours for the current world.
        /// </summary>
        protected override bool Open => CounterHours.LastMinuteOpen(W);
        protected override float FlySeconds => 0.25f;

        protected override void OnCreate()
        {
            _girl = new SmackerPerson(Assets, App.Audio);
            _girl.Clip(0, "LMwait.smk", 333, 225, Mood.Idle, "A6:0 A2:1 A3:2 A1:3 A1:4", 1, 1, 25, 60, true);
            _girl.Clip(1, "LMgrins.smk", 333, 225, Mood.Idle, "A1:0");
            _girl.Clip(2, "LMtaste.smk", 333, 225, Mood.Idle, "A1:0").OnFrame = f =>
            {
                // Frame 4 flips the monitor between its clips 0 and 1.
                if (f == 4) _monitor.Decision = _monitor.ActiveClip == 0 ? 1 : 0;
            };
            _girl.Clip(3, "LMwaitK.smk", 333, 225, Mood.Idle, "A1:0");
            _girl.Clip(4, "LMknopf.smk", 333, 225, Mood.Idle, "A1:5", 1, 1, 0, 0, false, "kran1.raw").OnEnd = () =>
            {
                _craneArrived = false;
                // The move alternates: when the crane is left it gets clip 3, whose end clears
                // _craneLeft, and otherwise clip 2, whose end sets it.
                _crane.Decision = _craneLeft ? 3 : 2;
            };
            // Returning -1 keeps the clerk in this clip until the crane arrives, and then clip 6
            // follows.
            _girl.Clip(5, "LMknopfW.smk", 333, 225, Mood.Idle, "A1:5").Decide = () => _craneArrived ? 6 : -1;
            _girl.Clip(6, "LMknopfZ.smk", 333, 225, Mood.Idle, "A1:0");
            _crane = new SmackerPerson(Assets, App.Audio);
            _crane.Clip(0, "KranRS.smk", 300, 129, Mood.Idle, "A1:0", 1, 1, 20, 20, true);
            _crane.Clip(1, "KranLS.smk", 300, 129, Mood.Idle, "A1:1", 1, 1, 20, 20, true);
            var left = _crane.Clip(2, "KranL.smk", 300, 129, Mood.Idle, "A1:1", 1, 1, 0, 0, false, "kran2.raw");
            left.OnFrame = f => { if (f == 21) _craneArrived = true; };
            left.OnEnd = () => { _craneLeft = true; _craneArrived = true; };
            var right = _crane.Clip(3, "KranR.smk", 300, 129, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "kran2.raw");
            right.OnFrame = f => { if (f == 21) _craneArrived = true; };
            right.OnEnd = () => { _craneLeft = false; _craneArrived = true; };
            _monitor = new SmackerPerson(Assets, App.Audio);
            _monitor.Clip(0, "Moni.smk", 448, 318, Mood.Idle, "A1:0", 1, 1, 0, 0, true);
            _monitor.Clip(1, "MoniA.smk", 448, 318, Mood.Idle, "A1:1", 1, 1, 0, 0, true);
        }

        protected override void OnRoomEnter()
        {
            base.OnRoomEnter();
            SetBackgroundFx(0, "Pap3.raw", 25000, 0, 100);
        }

        public override void Animate(float dt)
        {
            base.Animate(dt);
            _girl.Update(dt);
            _crane.Update(dt);
            _monitor.Update(dt);
        }

        protected override void Hotspots(InputState input)
        {
            if (PanelBlocksHotspots()) return;
            Exit(560, 0, 639, 439);
            CardHotspots();
            TabHotspots();
        }

        protected override void OnClick(int id)
        {
            if (TabClick(id)) return;
            // Take's result is not checked here, because this room has no extra state to update
            // after a take.
            if (id >= 0 && id < 6) Take(id);
        }

        protected override void DrawRoom(Screen2D s)
        {
            // The figures are drawn first, so the cards lie over them.
            _crane.Draw(s, RX, 0);
            _monitor.Draw(s, RX, 0);
            _girl.Draw(s, RX, 0);
            if (W == null) return;
            for (int slot = 0; slot < 6; slot++)
            {
                // While Fly is non-negative, the card comes from FlyCard rather than the board. It
                // is drawn with the extra point (16, CanvasHeight), and nothing is drawn if
                // FlyCard is null.
                if (Fly[slot] >= 0)
                {
                    var c = FlyCard[slot];
                    if (c != null) DrawCard(s, slot, c.From, c.To, new Vector2Int(16, CanvasHeight));
                }
                else if (SlotFilled(slot))
                {
                    var c = Offer(slot);
                    DrawCard(s, slot, c.From, c.To);
                }
            }
            DrawTabs(s);
        }

        protected override void DrawOfferTip(Screen2D s)
        {
            if (Hover < 0 || IsDialogOpen || Menus.IsOpen || !SlotFilled(Hover)) return;
            var c = Offer(Hover);
            // Passenger offers pass Persons and 0 tons to the shared tip.
            DrawOrderTip(s, c.From, c.To, c.Persons, 0, c.Date, c.LastDate, c.Premium, c.Penalty);
        }
    }
}
