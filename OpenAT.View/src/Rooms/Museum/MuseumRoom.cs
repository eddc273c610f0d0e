// The museum (room 102): three used planes on display; hover one for its
// data card and the plane advisor's comment.
using System.Collections.Generic;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Staff;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Makler;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Museum
{
    /// <summary>
    /// Two animated figures share three trigger fields: _man and _skeleton, built from
    /// SmackerPerson clips in OnCreate. A callback on one figure's clip sets a trigger, a Decide on
    /// the other figure returns it, and the receiving clip's OnStart or OnEnd puts it back to -1.
    /// ClickPlane and ClickMan are used both as hotspot ids and as clip indices 10 and 11 of _man.
    /// </summary>
    [Room(RoomIds.Museum), ScreenName("museum")]
    public sealed class MuseumRoom : RoomScreen
    {
        private const string Lib = "room/museum.gli";
        protected override string Library => Lib;
        protected override string Background => "MUSEUM";
        protected override int DefaultDialogPartner => Talkers.Museum;

        /// <summary>
        /// Built in OnCreate and never replaced, so Animate and DrawRoom use them without null
        /// checks.
        /// </summary>
        private SmackerPerson _man;
        private SmackerPerson _skeleton;
        private FrameAnimation _rotor;
        private const int ClickPlane = 10;
        private const int ClickMan = 11;
        /// <summary>
        /// -1 is the cleared value. _man's clips write this field, and _skeleton's clip 0 returns
        /// it from Decide.
        /// </summary>
        private int _trigSkeleton = -1;
        /// <summary>
        /// Written by _skeleton's walk (7) and back (10) clips. _man's clips 9 and 13 return it
        /// from Decide.
        /// </summary>
        private int _trigMan = -1;
        /// <summary>
        /// Set to 0 when _man's clip 6 starts and to -1 when clip 2 starts. _skeleton's clips 2, 3,
        /// 5, 6 and 7 return it from Decide.
        /// </summary>
        private int _trigEmergency = -1;
        /// <summary>
        /// Recomputed on every Hotspots pass. It is -1 unless the pointer is over an occupied plane
        /// slot.
        /// </summary>
        private int _hoverSlot = -1;
        private int _clickSlot = -1;

        /// <summary>
        /// Null when there is no session. Hotspots, DrawRoom and DrawOverlay check it before
        /// indexing UsedPlanes.
        /// </summary>
        private OpenAT.Sim.World W => App.Session?.World;

        protected override void OnCreate()
        {
            const int x = 420, y = 250;
            _man = new SmackerPerson(Assets, App.Audio, 0);

            // All _man clips share the anchor (420, 250), so swapping clips never shifts the
            // figure.
            _man.Clip(0, "MU_putzA.smk", x, y, Mood.Idle, "A9:0 A9:1 E1:2", sound: "mu_putza.raw");
            _man.Clip(1, "MU_putzB.smk", x, y, Mood.Idle, "A9:0 A9:1 E1:2", sound: "mu_putzb.raw");
            _man.Clip(2, "MU_turn.smk", x, y, Mood.Idle, "A1:5 E1:3 E1:5 E1:6")
                .OnStart = () => _trigEmergency = -1;
            _man.Clip(3, "MU_redeA.smk", x, y, Mood.Talking, "A8:3 A8:4 E1:5 E1:6", canCancel: true);
            _man.Clip(4, "MU_redeB.smk", x, y, Mood.Talking, "A8:3 A8:4 E1:5 E1:6", canCancel: true);
            _man.Clip(5, "MU_RedeW.smk", x, y, Mood.Listening, "A9:5 A1:9 E1:3 E1:5 E1:6", waitMin: 5, waitMax: 5, canCancel: true)
                .OnEnd = () => _trigMan = -1;
            _man.Clip(6, "MU_turnZ.smk", x, y, Mood.Idle, "A9:0")
                .OnStart = () => _trigEmergency = 0;
            _man.Clip(7, "MU_Guck.smk", x, y, Mood.Listening, "A1:8").OnStart = () => _trigMan = -1;
            // Ending this clip raises _trigSkeleton to 3, which _skeleton's clip 3 (grin) clears
            // when it starts.
            _man.Clip(8, "MU_GuckZ.smk", x, y, Mood.Listening, "A1:5").OnEnd = () => _trigSkeleton = 3;
            var listen = _man.Clip(9, "MU_RedeW.smk", x, y, Mood.Listening, "A1:5 E1:3 E1:5 E1:6",
                waitMin: 370, waitMax: 370, canCancel: true);
            // Starting the listening clip raises _trigSkeleton to 1 for _skeleton's clip 0 Decide;
            // _skeleton's clip 1 resets it.
            listen.OnStart = () => _trigSkeleton = 1;
            listen.Decide = () => _trigMan;
            _man.Clip(ClickPlane, "", x, y, Mood.Listening, "A1:11", canCancel: true)
                .OnEnd = () => _trigMan = -1;
            _man.Clip(ClickMan, "MU_Guck.smk", x, y, Mood.Listening, "A1:12",
                waitMin: ClickPlane, waitMax: ClickPlane).OnStart = () => _trigMan = -1;
            _man.Clip(12, "MU_GuckZ.smk", x, y, Mood.Listening, "A1:13");
            var hit = _man.Clip(13, "MU_Hit.smk", x, y, Mood.Listening, "A1:5", canCancel: true);
            // Only frame 3 of the hit raises _trigSkeleton to 4, which _skeleton's clip 4 clears
            // on start.
            hit.OnFrame = f => { if (f == 3) _trigSkeleton = 4; };
            hit.Decide = () => _trigMan;

            _skeleton = new SmackerPerson(Assets, App.Audio, 0);
            _skeleton.Clip(0, "flyingmw.smk", 420, 180, Mood.Idle, "A9:0", waitMin: 60, waitMax: 60, canCancel: true)
                .Decide = () => _trigSkeleton;
            _skeleton.Clip(1, "", 420, 180, Mood.Idle, "A9:2 A9:6", waitMin: 0, waitMax: 0)
                .OnStart = () => _trigSkeleton = -1;
            string[] sounds = { "flyingm.raw" };
            var walk = _skeleton.Clip(2, "FlyingM.smk", 420, 180, Mood.Idle, "A9:0", 1, 3, sound: sounds[0]);
            // The end of the skeleton's walk raises _trigMan to 7, and _man's clip 7 clears it
            // when it starts.
            walk.OnEnd = () => _trigMan = 7;
            walk.Decide = () => _trigEmergency;
            var grin = _skeleton.Clip(3, "flygrinz.smk", 420, 180, Mood.Idle, "A9:0", sound: "flygrinz.raw");
            grin.OnStart = () => _trigSkeleton = -1;
            grin.Decide = () => _trigEmergency;
            _skeleton.Clip(4, "", 420, 180, Mood.Idle, "A9:5").OnStart = () => _trigSkeleton = -1;
            var ouch = _skeleton.Clip(5, "Fly_auah.smk", 420, 180, Mood.Idle, "A9:0");
            ouch.OnStart = () => _trigSkeleton = -1;
            ouch.Decide = () => _trigEmergency;
            var back = _skeleton.Clip(6, "FlyingM.smk", 420, 180, Mood.Idle, "A9:7", 1, 2, sound: sounds[0]);
            // The return flight raises _trigMan to ClickPlane (10), which _man's clip 10 clears on
            // its end.
            back.OnEnd = () => _trigMan = ClickPlane;
            back.Decide = () => _trigEmergency;
            var clean = _skeleton.Clip(7, "FlyingM.smk", 420, 180, Mood.Idle, "A9:0", 2, 2, sound: sounds[0]);
            clean.Decide = () => _trigEmergency;

            // The propeller.
            _rotor = new FrameAnimation(Lib, "ROTOR", 2, AnimMode.Repeat, 0, 1, 0, null, true, 1, 2);
        }

        protected override void OnRoomEnter()
        {
            var s = App.Session;
            // The enter command runs only with a session; the ambient loop plays either way.
            if (s != null) s.World.Execute(new EnterMuseumCommand(s.World.LocalPlayer));
            PlayAmbientLoop("museum.raw");
        }

        protected override void OnLeaveRoom()
        {
            var local = App.Session?.Local;
            // The "met2" key is written only when "met" is already present in the local player's
            // extensions.
            if (local != null && local.Extensions.ContainsKey("openat.museum.met"))
                local.Extensions["openat.museum.met2"] = true;
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
            => talker == Talkers.Museum ? _man : null;

        public override void Animate(float dt)
        {
            _man.Update(dt);
            _skeleton.Update(dt);
            _rotor.Update(dt, App.Audio);
        }

        protected override void Hotspots(InputState input)
        {
            // Cleared first so that a pointer leaving the planes drops the hover, the data card
            // and the advisor comment.
            _hoverSlot = -1;
            Hot(408, 193, 590, 430, ClickMan, 0);

            // The three planes, under the pointer.
            int mx = input.Mouse.x - RX, my = input.Mouse.y;
            if (W != null && mx >= 125 && mx <= 364
                && my >= 226 && my <= 330)
            {
                // Three slots 80 px wide. mx=125 gives 0, mx=205 gives 80*3/240=1, and mx=364
                // gives 239*3/240=2. The clamp keeps the result in 0..2.
                int slot = Mathf.Clamp((mx - 125) * 3 / 240, 0, 2);
                // An empty slot gets no hotspot, so it can neither be hovered nor clicked.
                if (W.UsedPlanes[slot] != null
                    && Hot(125, 226, 374, 330, ClickPlane, 0))
                {
                    _hoverSlot = slot;
                    _clickSlot = slot;   // kept past MouseUp — the click fires after
                }
            }

            Exit(0, 0, 233, 227);
            Exit(533, 312, 605, 352);
            // Runs after _hoverSlot is final for this pass, so the advisor reacts to this frame's
            // hover.
            Comment();
        }

        /// <summary>
        /// The slot last handled by Comment. Comparing against it queues at most one comment per
        /// hover change instead of one per frame.
        /// </summary>
        private int _commented = -1;

        // The plane advisor's comment on the hovered plane: age first, then condition.
        private void Comment()
        {
            if (_hoverSlot == _commented) return;
            _commented = _hoverSlot;
            // Leaving the planes removes any comment already shown.
            if (_hoverSlot < 0) { App.Advisors.NoComments(); return; }
            // _commented is already updated here, so without the analyst nothing is retried until
            // the hover moves to another slot.
            if (!App.Session.Local.HasAdvisor(AdvisorType.PlaneAnalyst)) return;
            var plane = W.UsedPlanes[_hoverSlot];
            // Age outranks condition. A plane built in 1955 always gets 4001; one built in 1970
            // with condition 35 gets 4002; condition 80 or more gets 4005.
            int line = plane.BuildYear < 1960 ? 4001 : plane.Condition < 20 ? 4000
                : plane.Condition < 40 ? 4002 : plane.Condition < 60 ? 4003
                : plane.Condition < 80 ? 4004 : 4005;
            string text = Assets.StdText.Get("Advi", line);
            if (text != null) App.Advisors.Queue(AdvisorKind.Plane, text, AdvisorUrgency.Comment);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickMan)
            {
                // Par1 -1 marks a talk started by clicking the man rather than a plane.
                StartDialog(Talkers.Museum, DialogMedium.Air, -1);
            }
            else if (id == ClickPlane && _clickSlot >= 0 && W.UsedPlanes[_clickSlot] != null)
            {
                // Clears the hover comment before the dialog opens.
                App.Advisors.NoComments();
                // Par1 = the slot of the clicked plane.
                StartDialog(Talkers.Museum, DialogMedium.Air, _clickSlot);
            }
        }

        protected override void DrawRoom(Render.Screen2D s)
        {
            int rx = RX;
            _rotor.Draw(s, Assets, rx + 82, 304);
            // The mini-planes: three fixed spots.
            if (W != null)
                for (int i = 0; i < 3; i++)
                {
                    var plane = W.UsedPlanes[i];
                    if (plane == null) continue;
                    // Seats pick one of four sprite sizes: 100 seats gives 0, 250 gives
                    // 150*4/400=1, 400 or more clamps to 3, and fewer than 100 clamps to 0.
                    int at = Mathf.Clamp((plane.Seats - 100) * 4 / 400, 0, 3);
                    // With i=1 and at=1 this builds the texture name "MINI0202".
                    s.Draw(Assets.Texture(Lib, "MINI0" + (i + 1) + "0" + (at + 1)), rx + MiniPos[i].x, MiniPos[i].y);
                }
            // Order sets layering: rotor first, then planes, then skeleton, then the man on top.
            _skeleton.Draw(s, rx, 0);
            _man.Draw(s, rx, 0);
        }

        // The data card over the hovered plane.
        protected override void DrawOverlay(Render.Screen2D s)
        {
            // The card is hidden while a dialog or menu is open, so it never covers them.
            if (_hoverSlot < 0 || IsDialogOpen || Menus.IsOpen || W == null) return;
            var plane = W.UsedPlanes[_hoverSlot];
            if (plane == null) return;
            var bloc = Assets.Texture("gli/tippl.gli", "BLOC1");
            // The card is centred above its slot at RX+145, RX+245 or RX+345 for slots 0, 1 and 2.
            int x = RX + 245 + 100 * (_hoverSlot - 1)
                   - bloc.width / 2;
            const int y = 50;
            s.Draw(bloc, x, y);
            PlaneTips.DrawPlane(s, Assets, App.Ui.Kit, x + 32, y + 3, plane, plane.MarketValue,
                170, null, null, false, false, 17);
        }

        /// <summary>
        /// Screen positions of the three mini-planes, indexed by UsedPlanes slot and offset by RX
        /// when drawn.
        /// </summary>
        private static readonly UnityEngine.Vector2Int[] MiniPos =
        {
            new UnityEngine.Vector2Int(140, 281), new UnityEngine.Vector2Int(206, 293), new UnityEngine.Vector2Int(291, 276)
        };
    }
}
