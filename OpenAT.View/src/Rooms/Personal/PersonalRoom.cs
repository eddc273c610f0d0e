/*
 * Animates and drives one player's private quarters: two figures that can be talked to, a paper
 * layer and a thrown paper ball, coordinated through a few shared fields. Clip callbacks (Decide,
 * OnStart, OnFrame, OnEnd) set and read _paperOnTable, _paperDropping, _flight, _stack and
 * _magazine, and DrawRoom uses those fields to show or hide props. Animate advances the three
 * animations and the ball's flight timer, and DrawPaperBall turns that timer into a position and
 * scale every frame. Clicks start dialogs with the owner's two talkers, and entering the room may
 * queue a personnel advisor remark.
 */
using System;
using System.Collections.Generic;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Personal
{
    /// <summary>
    /// Private quarters (rooms 11, 21, 31 and 41).
    /// Ownership = floor(roomId/10) - 1.
    /// </summary>
    [Room(RoomIds.PersonalA)]
    [Room(RoomIds.PersonalB)]
    [Room(RoomIds.PersonalC)]
    [Room(RoomIds.PersonalD)]
    [Screens.ScreenName("personal")]
    public sealed class PersonalRoom : RoomScreen
    {
        private const string Lib = "room/personal.gli";


        // ---- clicks ------------------------------------------

        private const int ClickA = 10; // woman
        private const int ClickB = 11; // man
        private const int ClickPills = 20; // only while the owner holds no pills

        /// <summary>
        /// These two use -1 for no paper; otherwise the man's and the paper layer's Decide
        /// callbacks hand the value straight back as their choice.
        /// </summary>
        private int _paperOnTable = -1;
        private int _paperDropping = -1;
        /// <summary>
        /// _flight is -1 when idle, 0 when the throw clip requests a flight, 1 for the straight
        /// path and 2 for the curved path; _flightT counts seconds since the flight started.
        /// </summary>
        private int _flight = -1;
        private float _flightT;

        /// <summary>
        /// Toggled by clip callbacks; DrawRoom draws the BRIEF prop only while this is set.
        /// </summary>
        private bool _stack = true;

        /// <summary>
        /// Cleared when clip 3 ends and set again when clip 5 starts, so the ZEITSCHR prop is
        /// hidden between them.
        /// </summary>
        private bool _magazine = true;

        protected override string Library
        {
            get { return Lib; }
        }

        protected override string Background
        {
            get { return "PERSONAL"; }
        }


        // ---- start-menu rules --------------------------------

        private int Owner
        {
            get
            {
                return RoomId >= RoomIds.PersonalA && RoomId <= RoomIds.PersonalD
                    ? RoomId / 10 - 1
                    : App.Session?.World.LocalPlayer ?? 0;
            }
        }

        /// <summary>
        /// Each owner has two talker ids, 2 * Owner and 2 * Owner + 1; e.g. owner 3 talks through 6
        /// and 7.
        /// </summary>
        private int TalkerA
        {
            get { return 2 * Owner; }
        }
        private int TalkerB
        {
            get { return 1 + 2 * Owner; }
        }

        protected override int DefaultDialogPartner
        {
            get { return TalkerA; }
        }


        // ---- animation ---------------------------------------

        private SmackerPerson _woman, _man, _paper;

        protected override void OnCreate()
        {
            _woman = new SmackerPerson(Assets, App.Audio);
            // Frame 1 of this clip flips _stack, hiding or showing the stack prop.
            _woman.Clip( 0, "PFBrief.smk", 340, 113, Mood.Idle, "A9:1", 1, 1, 0, 0, false, "PFBrief.raw").OnFrame = f => { if (f == 1) _stack = !_stack; };
            _woman.Clip( 1, "PFLeseB.smk", 340, 113, Mood.Idle, "A9:2", 1, 1, 30, 90, true)
                .OnStart = () => _paperOnTable = 2;
            var throwClip = _woman.Clip( 2, "PFWerf.smk", 340, 113, Mood.Idle, "A9:0 A2:3 E1:6", 1, 1, 0, 0, false, "PFWerf.raw");
            // Frame 5 of the throw clip requests a ball flight.
            throwClip.OnFrame = f => { if (f == 5) _flight = 0; };
            // Picks clip 6 when paper is on the table and the woman is wanted for talking or
            // listening, clip 3 when paper is there otherwise, and -1 without paper.
            throwClip.Decide = () => _paperOnTable != -1
                ? (_woman.Desired == Mood.Talking || _woman.Desired == Mood.Listening ? 6 : 3)
                : -1;
            _woman.Clip( 3, "PFWild.smk", 340, 113, Mood.Idle, "A9:4", 1, 1, 0, 0, false, "PFWild.raw")
                .OnEnd = () => _magazine = false;
            _woman.Clip( 4, "PFLeseW.smk", 340, 113, Mood.Idle, "A9:5", 1, 1, 70, 130, true)
                .Decide = () => _paperOnTable != -1 ? 4 : -1;
            _woman.Clip( 5, "PFWildZ.smk", 340, 113, Mood.Idle, "A9:0 E1:6", 1, 1, 0, 0, false, "PFWildZ.raw")
                .OnStart = () => _magazine = true;
            _woman.Clip( 6, "PFTurn.smk", 340, 113, Mood.Idle, "E1:8 E1:7 E1:9");
            _woman.Clip( 7, "PFRede.smk", 340, 113, Mood.Talking, "A9:7 E1:8 E1:9", 1, 1, 0, 0, true);
            _woman.Clip( 8, "PFTurnW.smk", 340, 113, Mood.Listening, "A9:8 A1:10 E1:7 E1:9", 1, 1, 20, 20, true);
            _woman.Clip( 9, "PFTurnZ.smk", 340, 113, Mood.Idle, "A9:0");
            _woman.Clip(10, "PFTurnK.smk", 340, 113, Mood.Listening, "A9:8");

            _man = new SmackerPerson(Assets, App.Audio);
            _man.Clip(0, "PMLese.smk", 130, 80, Mood.Idle, "A1:0 A1:1 E1:3", 1, 1, 0, 0, true).Decide = () => _paperOnTable;
            _man.Clip(1, "PMBlat.smk", 130, 80, Mood.Idle, "A9:0").Decide = () => _paperOnTable;
            _man.Clip(2, "PMKorb.smk", 130, 80, Mood.Idle, "A9:7").OnFrame = f =>
            {
                // Frame 4 of clip 2 clears the table paper, which changes what the paper-based
                // Decide callbacks return.
                if (f == 4)
                    _paperOnTable = -1;
            };
            _man.Clip(3, "PMTurn.smk", 130, 80, Mood.Idle, "E1:4 E1:5 A1:5 E1:6");
            _man.Clip(4, "PMReden.smk", 130, 80, Mood.Talking, "A9:4 E1:5 E1:6", 1, 1, 0, 0, true);
            _man.Clip(5, "PMWait.smk", 130, 80, Mood.Listening, "A9:5 A1:8 E1:4 E1:6", 1, 1, 99, 99, true);
            _man.Clip(6, "PMTurnZ.smk", 130, 80, Mood.Idle, "A9:0");
            // Starting clip 7 sets _paperDropping to 1, which the paper layer's clip 0 returns
            // through Decide to move to clip 1; the end of that clip resets it to -1.
            _man.Clip(7, "PMKorbB.smk", 130, 80, Mood.Idle, "A9:1 E1:3").OnStart = () => _paperDropping = 1;
            _man.Clip(8, "PMWaitK.smk", 130, 80, Mood.Listening, "A9:5");

            _paper = new SmackerPerson(Assets, App.Audio);
            _paper.Clip(0, "", 133, 260, Mood.Listening, "A1:0", 1, 1, 2, 2, true).Decide = () => _paperDropping;
            _paper.Clip(1, "Brief.smk", 133, 260, Mood.Idle, "A9:0").OnEnd = () => _paperDropping = -1;

            // The paper layer starts with no mood requested.
            _paper.SetDesired(Mood.None, Mood.None, Mood.None);
        }

        protected override void OnRoomEnter()
        {
            var me = App.Session?.Local;
            var remark = me?.PersonnelAdvisorRemark(3);
            // A remark is queued only when there is a player, a remark and text for it in the Advi
            // table; otherwise nothing is queued.
            string text = remark != null ? Assets.StdText.Get("Advi", remark.TextId) : null;
            if (text != null)
                App.Advisors.Queue(UI.AdvisorKind.Personnel, DialogText.Format(text, remark.Args), UI.AdvisorUrgency.Comment);
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
        {
            // Talkers other than the owner's two get no animation.
            return talker == TalkerA ? _woman : talker == TalkerB ? _man : null;
        }

        public override void Animate(float dt)
        {
            _woman.Update(dt);
            _man.Update(dt);
            _paper.Update(dt);

            if (_flight == 0)
            {
                // A requested flight takes the straight path when Random.Range(0, 100) is below
                // 95, i.e. 95 of 100 outcomes, and the curved path otherwise; the timer restarts.
                _flight = UnityEngine.Random.Range(0, 100) < 95 ? 1 : 2;
                _flightT = 0f;
            }
            // The timer runs only while a flight is active.
            if (_flight > 0)
                _flightT += dt;
        }

        // ---- input -------------------------------------------

        private bool HasPills => App.Session?.World.Players[Owner].HasItem(OpenAT.Sim.Items.ItemId.Pills) ?? false;

        protected override void Hotspots(InputState input)
        {
            Exit(20, 0, 183, 293);
            Hot(385, 145, 566, 352, ClickA, 0);
            Hot(177, 94, 329, 248, ClickB, 0);
            if (!HasPills)
                Hot(394, 378, 446, 425, ClickPills, 0);
        }

        protected override void OnClick(int id)
        {
            switch (id)
            {
                case ClickA: StartDialog(TalkerA, DialogMedium.Air); break;
                case ClickB: StartDialog(TalkerB, DialogMedium.Air); break;
                // Clicking the pills opens the woman's dialog and passes ClickPills as an extra
                // argument.
                case ClickPills: StartDialog(TalkerA, DialogMedium.Air, ClickPills); break;
            }
        }

        // ---- drawing -----------------------------------------

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;

            var world = App.Session?.World;
            var me = world?.Players[Owner];
            if (me != null && (me.SecurityFlags & 4) != 0)
                s.Draw(Assets.Texture(Lib, "NOSABO"), ox + 276, 0);
            if (_magazine)
                s.Draw(Assets.Texture(Lib, "ZEITSCHR"), ox + 483, 225);
            if (_paperOnTable != -1)
                s.Draw(Assets.Texture(Lib, "MITTELB"), ox + 342, 224);
            if (_stack)
                s.Draw(Assets.Texture(Lib, "BRIEF"), ox + 361, 292);

            // Figures are drawn after the props and before the ball, so the ball appears on top.
            _woman.Draw(s, ox);
            _man.Draw(s, ox);
            _paper.Draw(s, ox);

            DrawPaperBall(s, ox);
        }

        private void DrawPaperBall(Screen2D s, int ox)
        {
            if (_flight <= 0)
                return;

            // Time is measured in milliseconds. The straight path keeps a 5% size and moves right
            // 0.5 and up 0.1 per millisecond; e.g. at 200 ms the ball is at (591, 123). It ends
            // once x passes 640.
            float t = _flightT * 1000f;
            float x, y, p;
            if (_flight == 1)
            {
                p = 5f;
                x = 491f + t / 2f;
                y = 143f - t / 10f;
                // Setting -1 in the drawing code ends the flight; Animate then stops advancing the
                // timer.
                if (x > 640f) { _flight = -1; return; }
            }
            else if (t <= 400f)
            {
                // For the first 400 ms of the curved path the ball grows from 5% to 100% while
                // moving from (491, 143) to (325, 163).
                p = 5f + t * 95f / 400f;
                x = 491f - 166f * t / 400f;
                y = 143f + 20f * t / 400f;
            }
            else
            {
                // After that it shrinks while moving left and down; e.g. u = 200 gives p = 52.5 at
                // (242, 275.5). The flight ends when x drops below 159 or the size reaches 0.
                float u = t - 400f;
                p = 100f - u * 95f / 400f;
                x = 325f - 166f * u / 400f;
                y = 163f + 225f * u / 400f;
                if (x < 159f || p <= 0f) { _flight = -1; return; }
            }

            var tex = Assets.Texture(Lib, "KUGEL");
            // The texture is scaled by p percent and centred on (x, y), shifted horizontally by
            // the room offset.
            float w = tex.width * p / 100f, h = tex.height * p / 100f;
            s.DrawScaled(tex, new Rect(ox + x - w / 2f, y - h / 2f, w, h),
                new Rect(0, 0, tex.width, tex.height), Color.white);
        }

    }
}
