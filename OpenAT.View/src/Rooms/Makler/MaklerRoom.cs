/*
 * Runs the room with the broker in his aquarium: it loads his clips and the ambient animations,
 * steps them each frame and draws them in a fixed layer order. Frame callbacks on two of his clips
 * toggle shared flags, _light for the lamps and _water for the fountain, and Animate reads them to
 * pause the lamps and to drive a small fountain state machine and a looping sound. A flap
 * animation appears on half the visits; while the bra is still behind it, frame 3 exposes a click
 * area that picks the bra up. Clicking the broker starts the Makler dialog, and at 16 o'clock or
 * later the room is left once nothing is open.
 */
using System;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using Ui = OpenAT.View.UI;

namespace OpenAT.View.Rooms.Makler
{
    /// <summary>The plane broker owns an aquarium.</summary>
    [Room(RoomIds.Makler), ScreenName("makler")]
    public sealed class MaklerRoom : RoomScreen
    {
        private const string Lib = "room/makler.gli";
        private const int ClickBroker = 10;
        private const int ClickFlap = 20;

        /// <summary>
        /// Holds clips 0 to 8; PartnerAnimation hands it to the dialog for Makler talks.
        /// </summary>
        private SmackerPerson _man;
        private FrameAnimation _bubbles, _fish, _lightL, _lightR, _flap;
        private bool _light = true, _water;
        /// <summary>
        /// Index into FountainFrames, 0 to 8, moved only by the stepping in Animate.
        /// </summary>
        private int _fountain;
        private static readonly string[] FountainFrames =
        { "SPRITZW0", "SPRITZA0", "SPRITZA1", "SPRITZ00", "SPRITZ01", "SPRITZ02",
          "SPRITZE0", "SPRITZE1", "SPRITZE2" };
        /// <summary>
        /// Seconds gathered towards the next 0.1 s fountain step.
        /// </summary>
        private float _fountainT;
        /// <summary>
        /// Non-null while the fountain's loop sound is playing.
        /// </summary>
        private UnityEngine.AudioSource _spring;

        protected override string Library => Lib;
        protected override string Background => "MAKLER";
        protected override int DefaultDialogPartner => Talkers.Makler;

        protected override void OnCreate()
        {
            // The broker in his aquarium.
            int x = 470, y = 218;
            _man = new SmackerPerson(Assets, App.Audio);
            _man.Clip(0, "M_Wait.smk", x, y, Mood.Idle, "A9:0 A2:1 A2:2 E1:3", 1, 1, 15, 15, canCancel: true);
            // Frame 6 of this clip switches the lamps; frame 4 of the next clip switches the
            // fountain.
            _man.Clip(1, "M_Dreh.smk", x, y, Mood.Idle, "A9:0 E1:3", 1, 1, 0, 0, sound: "m_dreh.raw").OnFrame = f => { if (f == 6) _light = !_light; };
            _man.Clip(2, "M_Druc.smk", x, y, Mood.Idle, "A9:0 E1:3", 1, 1, 0, 0, sound: "m_druc.raw").OnFrame = f => { if (f == 4) _water = !_water; };
            _man.Clip(3, "M_Turn.smk", x, y, Mood.Idle, "A1:4 E1:5", 1, 1, 0, 0);
            _man.Clip(4, "M_Rede.smk", x, y, Mood.Talking, "A9:4 A5:7 E1:5 E1:6", 2, 2, 0, 0, canCancel: true);
            _man.Clip(5, "M_List.smk", x, y, Mood.Listening, "A9:5 A9:8 E1:4 E1:6", 1, 1, ClickBroker, ClickFlap, canCancel: true);
            _man.Clip(6, "M_Back.smk", x, y, Mood.Idle, "A9:0");
            _man.Clip(7, "M_RedeB.smk", x, y, Mood.Talking, "A9:4 E1:5 E1:6", 1, 1, 0, 0, canCancel: true);
            _man.Clip(8, "M_ListK.smk", x, y, Mood.Listening, "A9:5", 1, 1, 1, 1);

            _bubbles = new FrameAnimation(Lib, "BUL", 7, AnimMode.Repeat);
            _fish = new FrameAnimation(Lib, "FISH", 35, AnimMode.Repeat, 400, 2, 300, null, false);
            _lightL = new FrameAnimation(Lib, "LICHTL", 5, AnimMode.Repeat, speed: 5);
            _lightR = new FrameAnimation(Lib, "LICHTR", 5, AnimMode.Repeat, speed: 5);
            // The flap appears in half of the visits.
            if (UnityEngine.Random.value < 0.5f)
            {
                // The frame prefix is chosen once per visit: KLAPPE while the bra is still there,
                // KLAPOH otherwise.
                _flap = new FrameAnimation(Lib, BraBehindFlap ? "KLAPPE" : "KLAPOH", 4,
                    AnimMode.Once, prelude: 500, speed: 5, sound: "Klappe.raw");
            }
        }

        // The bra is still behind the flap.
        private bool BraBehindFlap
        {
            get
            {
                var s = App.Session;
                // Without a session there is no player to check, so the bra counts as gone and the
                // flap area never appears.
                if (s is null) return false;
                var p = s.Local;
                // Holding the bra or the horseshoe counts as already having the bra; difficulty 0
                // never shows it.
                return !p.HasItem(Sim.Items.ItemId.Bra) && !p.HasItem(Sim.Items.ItemId.Horseshoe) &&
                       !p.TrinkerTrust && s.World.Difficulty != 0;
            }
        }

        protected override void OnRoomEnter() { }

        protected override void OnLeaveRoom()
        {
            // Stops the fountain sound so it does not keep looping once the room is left.
            if (_spring != null) App.Audio.StopLoop(_spring);
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) =>
            talker == Talkers.Makler ? _man : null;

        public override void Animate(float dt)
        {
            _man.Update(dt);
            _bubbles.Update(dt, App.Audio);
            _fish.Update(dt, App.Audio);
            // The lamps advance only while _light is on, so they hold their current frame while
            // switched off.
            if (_light) { _lightL.Update(dt, App.Audio); _lightR.Update(dt, App.Audio); }
            _flap?.Update(dt, App.Audio);

            _fountainT += dt;
            int steps = 0;
            // At most 20 steps per call; the remainder stays in _fountainT and is worked off on
            // later calls.
            while (_fountainT >= 0.1f && steps++ < 20)
            {
                _fountainT -= 0.1f;
                // With water the frames run 0, 1, 2 and then loop 3, 4, 5; without water a running
                // fountain jumps from 3 to 5 to frame 6 and goes 7, 8, 0, while 1 or 2 first climb
                // to 3. Example: switched off at 4 gives 6, 7, 8, 0 over four steps.
                if (_water) _fountain = _fountain < 2 ? _fountain + 1 : (_fountain >= 5 ? 3 : _fountain + 1);
                else if (_fountain > 0) _fountain = (_fountain >= 3 && _fountain <= 5) ? 6 : (_fountain >= 8 ? 0 : _fountain + 1);
            }
            // A looping spring sound while the fountain runs.
            if (_water && _spring == null && !IsPhonePane)
                _spring = App.Audio.PlayLoop("SOUND/Spring.raw", 0.5f);
            if (!_water && _spring != null) { App.Audio.StopLoop(_spring); _spring = null; }

            // The room is left after 16 o'clock.
            var c = Clock;
            // Waits until no dialog or menu is open and this room is current, so a running talk is
            // not cut off.
            if (!IsPhonePane && c != null && c.Hour >= 16 && !IsDialogOpen && !Menus.IsOpen &&
                App.Rooms.Current == this)
                Leave();
        }

        protected override void Hotspots(InputState input)
        {
            // _flap is null on visits without the flap; the area exists only on frame 3 while the
            // bra is still there.
            if (_flap?.Frame == 3 && BraBehindFlap) Hot(0, 15, 38, 79, ClickFlap);
            Hot(335, 199, 639, 439, ClickBroker);
            Exit(55, 106, 196, 405);
        }

        protected override void OnClick(int id)
        {
            // All parameters at -1 make MaklerDialog fall through to its greeting.
            if (id == ClickBroker) { StartDialog(Talkers.Makler, DialogMedium.Air, -1, -1, -1); return; }
            // Taking the bra swaps the flap's frames.
            if (id == ClickFlap)
            {
                var a = App.Session!;
                // The click area exists only with a flap, so _flap is set here; on success the
                // prefix switches to the frames a visit without the bra would choose.
                if (a.World.Execute(new Sim.Items.PickUpItemCommand(a.Local.Index, Sim.Items.ItemId.Bra)).Ok)
                    _flap.Prefix = "KLAPOH";
            }
        }

        protected override void DrawRoom(Render.Screen2D s)
        {
            // RX is the room's horizontal offset, added to every x below.
            int x = RX;
            _flap?.Draw(s, Assets, x, 0);   // the flap is drawn first
            _bubbles.Draw(s, Assets, x + 394, 400);
            _fish.Draw(s, Assets, x + 394, 400);
            if (_light) { _lightL.Draw(s, Assets, x + 88, 400); _lightR.Draw(s, Assets, x + 193, 375); }
            // The frame comes from the fountain state in Animate.
            s.Draw(Assets.Texture(Lib, FountainFrames[_fountain]), x + 226, 253);
            s.Draw(Assets.Texture(Lib, "OPAQUE"), x, 149);
            // Translucent glass panes.
            var glass = new UnityEngine.Color32(255, 255, 255, 110);
            s.Draw(Assets.Texture(Lib, "TRANS1"), x + 325, 200, glass);
            s.Draw(Assets.Texture(Lib, "TRANS2"), x + 225, 184, glass);
            s.Draw(Assets.Texture(Lib, "TRANS3"), x + 102, 172, glass);
            s.Draw(Assets.Texture(Lib, "TRANS4"), x, 157, glass);
            // The broker is drawn last, over the glass.
            _man.Draw(s, x, 0);
        }
    }
}
