/*
 * Runs the main office screen. OnCreate builds the boss's clip table and those of the four
 * managers. Animate then advances the figures and the monitor timer each frame, and DrawRoom
 * paints the background, the miniature auction board, a clipped view of the hall and the figures.
 * The boss's branching is steered by three exit fields: Look and Finger set them, and the clips'
 * Decide and OnStart/OnEnd callbacks read them and reset them. During the frozen morning, entering
 * starts the briefing and hotspots are off. Leaving or right-clicking there only ends or stops the
 * briefing when CanSkipBriefing allows it. The hall graphics are built on the first draw and
 * disposed on leaving, while the window anchor, once found, is kept.
 */
using OpenAT.Sim;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Missions;
using OpenAT.View.Airport;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Tafel;
using OpenAT.View.Screens;
using OpenAT.View.Tutorial;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using System;
using UnityEngine;
using Mood = OpenAT.View.Rooms.Framework.Mood;
using RoomIds = OpenAT.View.Rooms.Framework.RoomIds;

namespace OpenAT.View.Rooms.Aufsicht
{
    /// <summary>
    /// The main office (room 107).
    ///
    /// THE BRIEFING. While the clock is frozen in the morning, entering this
    /// room starts the briefing: the boss's dialog on the first day or when the
    /// short briefing is switched off, otherwise <c>BriefingMenu</c>.
    ///
    /// THE MANAGERS. They are only shown at 09:00 sharp.
    ///
    /// THE MONITOR. Decoration: one of three frames, picked at random every 0.15 s.
    ///
    /// THE BOARD. The little board shows a slip for each open auction; clicking
    /// it enters room 108.
    /// </summary>
    [Room(RoomIds.Aufsicht)]
    [ScreenName("aufsicht")]
    public sealed class AufsichtRoom : RoomScreen
    {
        private const string Lib = "room/aufsicht.gli";
        /// <summary>
        /// These two values serve as hotspot ids and also as the boss's clip indices 10 and 11.
        /// Look also stores ClickBoard in _exitLeft, and ClickBoard + i is passed when creating the
        /// halos.
        /// </summary>
        private const int ClickBoard = 10;
        private const int ClickBoss = 11;

        /// <summary>
        /// Indexed by player number 0–3. The same index is used by Out, Halo and the halo array.
        /// </summary>
        private readonly SmackerPerson[] _players = new SmackerPerson[4];
        // halos in player colour, drawn over each manager
        private readonly SmackerPerson[] _halos = new SmackerPerson[4];

        // the boss's branches: the clip index it goes to next
        private int _exitMiddle = -1, _exitLeft = -1, _exitRight = -1;
        private SmackerPerson _boss;

        /// <summary>-1 looking left, 0 ahead, 1 right</summary>
        private int _look;
        /// <summary>
        /// Accumulates frame time for the monitor. Once it passes 0.15 s it is reset to zero, not
        /// reduced by 0.15, so leftover time is dropped.
        /// </summary>
        private float _monitorT;
        private int _monitorFrame;

        /// <summary>
        /// Created on the first hall-window draw and disposed in OnLeaveRoom, so it is rebuilt with
        /// the then-current season on the next visit.
        /// </summary>
        private HallGraphics _hallGfx;
        /// <summary>where the window's 0/0 lands in hall coordinates</summary>
        private Vector2Int? _windowAnchor;

        protected override string Library => Lib;
        protected override string Background => "AUFSICHT";
        protected override int DefaultDialogPartner => Talkers.Boss;

        /// <summary>
        /// With no session or world every manager counts as out, so none is updated or drawn.
        /// </summary>
        private bool Out(int c)
        {
            World world = App.Session?.World;
            return world == null || world.Players[c].IsOut;
        }

        /// <summary>The briefing at the start of a day: morning with the clock frozen.</summary>
        public bool IsMorning
        {
            get
            {
                GameClock c = App.Session?.World.Clock;
                return c != null && c.State == DayState.Morning && c.Frozen;
            }
        }

        /// <summary>The managers are only there at 09:00.</summary>
        private bool ShowManagers
        {
            get
            {
                GameClock c = App.Session?.World.Clock;
                // The manager scene lasts exactly the one game minute 09:00; at 09:01 the managers
                // vanish.
                return c != null && c.Hour == 9 && c.Minute == 0;
            }
        }

        protected override void OnCreate()
        {
            _boss = new SmackerPerson(Assets, App.Audio);
            // Clips 0, 1 and 11 branch on _exitMiddle, clip 5 on _exitLeft and clip 8 on
            // _exitRight. The clips they lead to set their field back to -1, so each request set
            // by Look or Finger is taken once.
            _boss.Clip(0, "bb_wait.smk", 344, 105, Mood.Idle, "A9:0 E1:1 E1:11", 1, 1, 5, 5, true, null).Decide = () => _exitMiddle;
            _boss.Clip(1, "bb_base.smk", 344, 105, Mood.Talking, "A9:1 A1:3 E1:0 E1:11", 1, 1, 0, 0, true, null).Decide = () => _exitMiddle;  // hands down
            // Clears _exitMiddle as the finger gesture starts, so a single Finger call yields one
            // gesture.
            _boss.Clip(2, "bb_fing.smk", 344, 105, Mood.Talking, "A1:1").OnStart = () => _exitMiddle = -1;                 // finger up
            _boss.Clip(3, "bb_hand.smk", 344, 105, Mood.Talking, "A1:1");                         // hand up
            _boss.Clip(4, "bb_left.smk", 344, 105, Mood.Talking, "A1:5").OnEnd = () => _exitMiddle = -1;  // turn left
            _boss.Clip(5, "bb_leftR.smk", 344, 105, Mood.Talking, "A1:5 E1:6", 1, 1, 0, 0, true, null).Decide = () => _exitLeft;
            _boss.Clip(6, "bb_leftZ.smk", 344, 105, Mood.Talking, "A1:0").OnEnd = () => _exitLeft = -1;   // back to the middle
            _boss.Clip(7, "bb_righ.smk", 344, 105, Mood.Talking, "A1:8").OnEnd = () => _exitMiddle = -1;  // turn right
            _boss.Clip(8, "bb_righR.smk", 344, 105, Mood.Talking, "A1:8 E1:9", 1, 1, 0, 0, true, null).Decide = () => _exitRight;
            _boss.Clip(9, "bb_righZ.smk", 344, 105, Mood.Talking, "A1:1").OnEnd = () => _exitRight = -1;  // back from the right
            // Clip 10 shares its index with ClickBoard. Look picks it via _exitLeft when the boss
            // turns from left straight to right, and it clears _exitLeft when done.
            _boss.Clip(ClickBoard, "bb_turnR.smk", 344, 105, Mood.Talking, "A1:8").OnEnd = () => _exitLeft = -1;
            _boss.Clip(ClickBoss, "bb_wait.smk", 344, 105, Mood.Listening, "A9:11 E1:1 E1:0", 1, 1, 5, 5, true, null).Decide = () => _exitMiddle;
            // Clips 12–16 form an idle chain of turns that ends back at clip 0.
            _boss.Clip(12, "bb_left.smk", 344, 105, Mood.Idle, "A1:13").OnEnd = () => _exitMiddle = -1;
            _boss.Clip(13, "bb_turnR.smk", 344, 105, Mood.Idle, "A1:14");
            _boss.Clip(14, "bb_turnL.smk", 344, 105, Mood.Idle, "A1:15");
            _boss.Clip(15, "bb_turnR.smk", 344, 105, Mood.Idle, "A1:16");
            _boss.Clip(16, "bb_righZ.smk", 344, 105, Mood.Idle, "A1:0");

            // the four managers
            CreateManagers();
        }

        private void CreateManagers()
        {
            SmackerPerson MP(int seed) { return new SmackerPerson(Assets, App.Audio); }

            SmackerPerson b = _players[0] = MP(0);
            b.Clip(0, "Pb_wait.smk", 70, 135, Mood.Idle, "A6:0 A1:1 A1:4 E1:1", 1, 1, 5, 5, true, null);
            b.Clip(1, "Pb_guck.smk", 70, 135, Mood.Idle, "A1:2");
            b.Clip(2, "Pb_guckW.smk", 70, 135, Mood.Idle, "A7:3 A1:7 E1:8", 1, 1, 30, 60, true, null);
            b.Clip(3, "Pb_guckZ.smk", 70, 135, Mood.Idle, "A1:0");
            b.Clip(4, "Pb_fing.smk", 70, 135, Mood.Idle, "A1:5");
            b.Clip(5, "Pb_fingW.smk", 70, 135, Mood.Idle, "A1:6", 1, 1, 20, 80);
            b.Clip(6, "Pb_fingZ.smk", 70, 135, Mood.Idle, "A1:0");
            b.Clip(7, "Pb_GuckK.smk", 70, 135, Mood.Idle, "A1:0", 1, 1, 1, 1);
            // The Holy-mood clip calls Halo(0) as it starts, switching this manager's halo from
            // its first clip to the player's ring.
            b.Clip(8, "Pb_guckW.smk", 70, 135, Mood.Holy, "A1:8 E1:3", 1, 1, 9999, 9999, true, null).OnStart = () => Halo(0);

            SmackerPerson s = _players[1] = MP(1);
            s.Clip(0, "Pv_wait.smk", 165, 110, Mood.Idle, "A8:0 A1:5 A2:1 A2:2 E1:6", 1, 1, 15, 45, true, null);
            s.Clip(1, "Pv_hand.smk", 165, 110, Mood.Idle, "A1:0");
            s.Clip(2, "Pv_handB.smk", 165, 110, Mood.Idle, "A1:3");
            s.Clip(3, "Pv_handW.smk", 165, 110, Mood.Idle, "A1:4", 1, 1, 40, 90);
            s.Clip(4, "Pv_handZ.smk", 165, 110, Mood.Idle, "A1:0");
            s.Clip(5, "Pv_WaitK.smk", 165, 110, Mood.Idle, "A1:0", 1, 1, 1, 1);
            s.Clip(6, "Pv_wait.smk", 165, 110, Mood.Holy, "A1:6 E1:0", 1, 1, 9999, 9999, true, null).OnStart = () => Halo(1);

            SmackerPerson w = _players[2] = MP(2);
            w.Clip(0, "Pr_wait.smk", 422, 142, Mood.Idle, "A2:0 A1:1 A1:4 E1:5", 1, 1, 5, 5, true, null);
            w.Clip(1, "Pr_auf.smk", 422, 142, Mood.Idle, "A1:2");
            w.Clip(2, "Pr_aufw.smk", 422, 142, Mood.Idle, "A1:3", 1, 1, 40, 120, true, null);
            w.Clip(3, "Pr_aufz.smk", 422, 142, Mood.Idle, "A1:0");
            w.Clip(4, "Pr_uhr.smk", 422, 142, Mood.Idle, "A1:0");
            w.Clip(5, "Pr_wait.smk", 422, 142, Mood.Holy, "A1:5 E1:0", 1, 1, 9999, 9999, true, null).OnStart = () => Halo(2);

            SmackerPerson j = _players[3] = MP(3);
            j.Clip(0, "Pj_wait.smk", 446, 186, Mood.Idle, "A9:0 A1:4 A1:1 A1:2 A1:3 E1:5", 2, 2, 15, 20, true, null);
            j.Clip(1, "Pj_arm.smk", 446, 186, Mood.Idle, "A1:0");
            j.Clip(2, "Pj_fing.smk", 446, 186, Mood.Idle, "A1:0", 1, 1, 5, 5, true, null);
            j.Clip(3, "Pj_schu.smk", 446, 186, Mood.Idle, "A1:0");
            j.Clip(4, "Pj_k.smk", 446, 186, Mood.Idle, "A1:0", 1, 1, 1, 1);
            j.Clip(5, "Pj_wait.smk", 446, 186, Mood.Holy, "A1:5 E1:0", 2, 2, 9999, 9999, true, null).OnStart = () => Halo(3);

            // the halo: BombeW, then the player's own ring
            Vector2Int[] pos = { new Vector2Int(94, 119), new Vector2Int(165, 93), new Vector2Int(528, 130), new Vector2Int(583, 164) };
            // Each halo starts on BombeW and holds a second clip with the player's own ring file;
            // for example, i = 0 loads "P1Halo.smk" at 94/119.
            for (int i = 0; i < 4; i++)
            {
                SmackerPerson h = _halos[i] = MP(ClickBoard + i);
                h.Clip(0, "BombeW.smk", pos[i].x, pos[i].y, Mood.Idle, "A1:0", 1, 1, 50, 50, true, null);
                h.Clip(1, "P" + (i + 1) + "Halo.smk", pos[i].x, pos[i].y, Mood.Idle, "A1:0", 1, 1, 0, 0, true, null);
            }
        }

        /// <summary>
        /// Sets the halo's Decision to 1, the index of its ring clip.
        /// </summary>
        private void Halo(int i) { _halos[i].Decision = 1; }

        /// <summary>where the boss is looking</summary>
        public void Look(int side)
        {
            // Returns early when the side is unchanged, so pending exits are not overwritten.
            // Example: from ahead to left sets _exitMiddle = 4 and clears _exitRight because _look
            // is 0; from right to left also sets _exitRight = 9 to come back first.
            if (side == _look) return;
            if (side < 0) { _exitRight = _look > 0 ? 9 : -1; _exitMiddle = 4; _exitLeft = -1; }
            else if (side > 0)
            {
                // From left straight to right, the left-return clip branches to clip 10; from
                // ahead, clip 1 branches to clip 7.
                if (_look < 0) _exitLeft = ClickBoard;
                else _exitMiddle = 7;
                _exitRight = -1;
            }
            else { _exitLeft = 6; _exitRight = 9; _exitMiddle = -1; }
            _look = side;
        }

        /// <summary>
        /// Requests clip 2 from the next _exitMiddle decision; clip 2 clears the request as it
        /// starts.
        /// </summary>
        public void Finger() { _exitMiddle = 2; }

        /// <summary>Look towards a player: the first two stand left, the others right.</summary>
        public void LookAtPlayer(int player) { Look(player < 2 ? -1 : 1); }

        protected override void OnRoomEnter()
        {
            // While the tutorial is active, entering in the morning starts nothing.
            if (IsMorning && !TutorialView.Active) StartBriefing(false);
        }

        public void StartBriefing(bool forceDialog)
        {
            World w = App.Session?.World;
            if (w == null) return;
            // The full dialog runs when forced, on date 0, or when the ShortBriefing option, which
            // defaults to true, is off; otherwise the shorter BriefingMenu opens.
            if (forceDialog || w.Clock.Date == 0 || !OpenAT.View.Screens.OptionsScreen.Get("ShortBriefing", true))
            {
                StartDialog(Talkers.Boss, DialogMedium.Air, 1);
                App.Advisors.HidePlayer = true;
            }
            else Menus.Open(new BriefingMenu(this));
        }

        public bool CanSkip => CanSkipBriefing(App.Session?.World);

        /// <summary>The briefing's skip gate: the tutorial (steps up to 1310), an
        /// exposure in today's report, or news still unread
        /// (<c>BriefingLog.HasNews</c>), or the game has ended.</summary>
        public static bool CanSkipBriefing(World w)
        {
            // With no world there is nothing to block, so skipping is allowed.
            if (w == null) return true;
            // Example: at tutorial step 1310 skipping is refused, while at 1311 the remaining
            // checks decide.
            if (TutorialView.Active && w.Tutorial.Step <= 1310) return false;
            // Only a report dated today with an exposure blocks skipping; older reports are
            // ignored.
            if (w.Items.Report != null && w.Items.Report.Date == w.Clock.Date && w.Items.Report.HasExposure) return false;
            return !BriefingLog.Of(w).HasNews && !w.GameEnded;
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
        {
            // Only the boss has a talking animation here; any other talker gets null.
            return talker == Talkers.Boss ? _boss : null;
        }

        public override void OnDialogStopped(int talker)
        {
            // the morning dialog ending closes the briefing, unless a menu or the phone took over
            if (IsMorning && !Menus.IsOpen && !IsPhonePane) GameFlow.EndBriefing(App);
        }

        protected override void Leave()
        {
            // In the morning base.Leave is never called. The briefing ends if skipping is allowed;
            // otherwise the request to leave is ignored.
            if (IsMorning)
            {
                if (CanSkip) GameFlow.EndBriefing(App);
                return;
            }
            base.Leave();
        }

        public override void Update(InputState input, float dt)
        {
            // A right-click inside the canvas during the morning dialog is consumed even when
            // skipping is refused, and the method returns before base.Update can treat it as
            // leaving.
            if (IsMorning && input.RightDown && !input.Consumed && !Menus.IsOpen &&
                input.Mouse.y < CanvasHeight && IsDialogOpen)
            {
                input.Consume();
                if (CanSkip) Dialog.Stop();
                return;
            }
            base.Update(input, dt);
        }

        public override void Animate(float dt)
        {
            // The boss always animates, while managers and halos advance only at 09:00 and only
            // for players still in the game, so otherwise their clips stay paused.
            _boss.Update(dt);
            if (ShowManagers) for (int i = 0; i < 4; i++) if (!Out(i)) { _players[i].Update(dt); _halos[i].Update(dt); }
            _monitorT += dt;
            // The integer form of Range excludes 3, so frames 0–2 select textures MONI01 to
            // MONI03.
            if (_monitorT >= 0.15f) { _monitorT = 0; _monitorFrame = UnityEngine.Random.Range(0, 3); }
        }

        protected override void Hotspots(InputState input)
        {
            // No hotspots in the morning, so the door, board and boss cannot be clicked during the
            // briefing.
            if (IsMorning) return;
            // the door; the little board; the boss
            Exit(64, 18, 172, 240);
            Hot(269, 41, 362, 137, ClickBoard, 0, CursorLook.Hot);
            Hot(400, 100, 505, 241, ClickBoss, 0, CursorLook.Hot);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickBoard) App.Rooms.Enter(RoomIds.Tafel);
            else if (id == ClickBoss) StartDialog(Talkers.Boss, DialogMedium.Air, 2);
        }

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;
            World w = App.Session?.World;
            // NOCARD is drawn when the postcard item is absent, when the local player's SeligTrust
            // flag is set, or on difficulty 0.
            if (w != null && (!w.Items.Postcard || w.Local.SeligTrust || w.Difficulty == 0))
                s.Draw(Assets.Texture(Lib, "NOCARD"), ox + 260, 106);

            DrawMiniBoard(s, ox);
            DrawHallWindow(s, ox);
            // The half-transparent TRANS layer (alpha 128) and OPAQUE go over the hall view, which
            // starts at the same x of 422.
            s.Draw(Assets.Texture(Lib, "TRANS"), ox + 422, 0, new Color32(255, 255, 255, 128));
            s.Draw(Assets.Texture(Lib, "OPAQUE"), ox + 422, 0);
            _boss.Draw(s, ox, 0);

            bool mgr = ShowManagers;
            // The front objects of players 1 and 0 are drawn before the monitor, and those of
            // players 2 and 3 after it.
            if (mgr) { if (!Out(1)) s.Draw(Assets.Texture(Lib, "OBJ_PV"), ox + 224, 201); if (!Out(0)) { s.Draw(Assets.Texture(Lib, "FRAUFUSS"), ox + 138, 373); s.Draw(Assets.Texture(Lib, "OBJ_PB"), ox + 72, 245); } }
            s.Draw(Assets.Texture(Lib, "MONI0" + (_monitorFrame + 1)), ox + 329, 188);
            // Without managers the frame ends after the monitor.
            if (!mgr) return;
            if (!Out(2)) s.Draw(Assets.Texture(Lib, "OBJ_PR"), ox + 403, 233);
            if (!Out(3)) s.Draw(Assets.Texture(Lib, "OBJ_PJ"), ox + 242, 249);
            // Player 1 and its halo are drawn first, so the other managers overlap it.
            if (!Out(1)) { _players[1].Draw(s, ox); _halos[1].Draw(s, ox); }
            for (int i = 0; i < 4; i++) if (i != 1 && !Out(i)) { _players[i].Draw(s, ox); _halos[i].Draw(s, ox); }
        }

        protected override void OnLeaveRoom()
        {
            // Only the graphics are released; _windowAnchor stays cached.
            _hallGfx?.Dispose(); _hallGfx = null;
        }

        /// <summary>The hall seen through the office's big window, clipped to the
        /// window rect. Anchored on rune 2033's position minus 22/33.</summary>
        private void DrawHallWindow(Screen2D s, int ox)
        {
            World w = App.Session?.World;
            HallState h = w?.Hall;
            if (h == null) return;
            // The hall is not drawn while the phone pane is shown.
            if (IsPhonePane) return;
            if (!_windowAnchor.HasValue)
            {
                // If no position is found, nothing is drawn and the lookup is retried on the next
                // draw.
                Pt? r = h.RandomRune(2033, 107, null);
                if (r == null) return;
                _windowAnchor = new Vector2Int(r.Value.X - 22, r.Value.Y - 5000 + 93 - 33);
            }
            _hallGfx ??= new HallGraphics(Assets, h.Data, w.Clock.Season);
            Vector2Int a = _windowAnchor.Value;
            // Everything below is clipped to the 218 × 174 window rectangle at x 422.
            s.PushClip(new RectInt(ox + 422, 0, 218, 174));
            foreach (var p in h.Persons)
            {
                if (!p.Alive) continue;
                var clan = h.Clan(p.ClanId);
                if (clan == null) continue;
                int dx = p.ScreenPos.X - a.x, dy = p.ScreenPos.Y - a.y;
                // Persons 150 or more rows from the anchor are dropped before projecting.
                if (Math.Abs(dy) >= 150) continue;
                // Hall offsets map onto the window: each row of dy moves a person 4 pixels left,
                // and each column of dx moves them 2 left and 1 down. Example: dx 10, dy 20 gives
                // bx = CanvasWidth − 100 and by = 230. The next line keeps bx strictly between 380
                // and 700 and by strictly between 180 and 260.
                int bx = CanvasWidth - dy * 4 - dx * 2, by = 220 + dx;
                if (bx <= 380 || bx >= 700 || Math.Abs(by - 220) >= 40) continue;
                // direction and phase → the clan's frame set
                int look = p.LookDir;
                int ph = p.Phase;
                HallSprite f;
                // Directions 0–3 are rotated by one, so 0 becomes 1 and 3 becomes 0. Direction 8
                // advances its phase within its group of four, so phase 3 becomes 0 and phase 7
                // becomes 4.
                if (look < 4) look = (look + 1) & 3;
                if (look == 8) ph = ph < 4 ? (ph + 1) % 4 : (ph + 1) % 4 + 4;
                if (look < 8 || look == 9)
                {
                    int c = look;
                    int n = clan.FrameCount(c);
                    if (n == 0) continue;
                    // The phase is divided by the clan's Faktor, at least 1, and wraps to frame 0
                    // past the end. Example: Faktor 2 and phase 5 give frame 2, or frame 0 if the
                    // set has only two frames.
                    int fr = ph / Math.Max(1, clan.Faktor); if (fr >= n) fr = 0;
                    f = _hallGfx.PersonFrame(clan, c, fr);
                }
                else
                {
                    // Direction 8 and any direction above 9 use frame set 8, indexed by the raw
                    // phase.
                    int c = 8, cfr = clan.FrameCount(c);
                    if (cfr == 0) continue;
                    int fr = ph >= cfr ? 0 : ph;
                    f = _hallGfx.PersonFrame(clan, c, fr);
                }
                if (f?.Tex == null) continue;
                // Drawn at double size with the bottom centre at bx/by. W / 2 uses integer
                // division, so an odd width shifts the sprite by one pixel.
                s.DrawScaled(f.Tex, new Rect(ox + bx - f.W / 2 * 2, by - f.H * 2, f.W * 2, f.H * 2),
                    new Rect(0, 0, f.W, f.H), new Color32(255, 255, 255, 255), false);
            }
            s.PopClip();
        }

        /// <summary>The board in the corner: a slip for each city auction the
        /// local player has not rented and for each open gate auction.</summary>
        private void DrawMiniBoard(Screen2D s, int ox)
        {
            World w = App.Session?.World;
            if (w == null) return;
            Player p = w.Local;
            // Seven slots of each kind. A city slip needs an ObjectId within the local player's
            // RentCities with Rank 0; a gate slip needs any ObjectId other than -1.
            for (int a = 0; a < 7; a++)
            {
                AuctionSlip el = w.Auctions.Cities[a];
                if (el.ObjectId >= 0 && el.ObjectId < p.RentCities.Length && p.RentCities[el.ObjectId].Rank == 0)
                    MiniNote(s, ox, TafelLayout.CitySlot(a), a);
                if (w.Auctions.Gates[a].ObjectId != -1)
                    MiniNote(s, ox, TafelLayout.GateSlot(a), a);
            }
        }

        /// <summary>One slip, scaled from its board position down onto the little board.</summary>
        private void MiniNote(Screen2D s, int ox, Vector2Int pos, int c)
        {
            // Maps a 441 × 366 area starting at 91/20 on the big board onto 74 × 68 pixels at
            // 274/55, with integer division. Example: position 532/386 lands at 348/123. The slot
            // index chooses one of three slip textures, so slot 4 uses ZETTELK1.
            int x = (pos.x - 91) * 74 / 441 + 274, y = (pos.y - 20) * 68 / 366 + 55;
            s.Draw(Assets.Texture(Lib, "ZETTELK" + (c % 3)), ox + x, y);
        }
    }
}
