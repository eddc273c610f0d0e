/*
 * Draws and drives the marketing room. When the world's difficulty is below 3, the room is closed:
 * it loads a different library, creates no man, no animations and no dialog partner, and only an
 * exit and a fuse sound remain. When open, OnCreate builds the man's Smacker clips and four frame
 * animations. Animate advances them, Hotspots maps clicks to the man, the disk or the screen
 * animation, and OnClick starts the marketing dialog with the matching entry value. DrawRoom
 * layers the seasonal backdrop, state-dependent overlays, the animations and the man on top.
 */
using System;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Werbung
{
    /// <summary>
    /// Marketing's daytime room: `room/werbung.gli` with the
    /// `WERBUNG<season>` backdrop and the man 15 (multi-scene `WA_*.smk`
    /// person).  Below difficulty 3 the room is closed and shows
    /// `room/nowerb.gli` instead, without the man.
    /// </summary>
    [Room(RoomIds.Werbung)]
    [ScreenName("werbung")]
    public sealed class WerbungRoom : RoomScreen
    {
        /// <summary>
        /// ClickDisk's value 800 is also the entry value that WerbungDialog's opening tests in
        /// Par1.
        /// </summary>
        private const int ClickMan = 10, ClickDisk = 800, ClickScreen = 900, ClickFuse = 901;

        private SmackerPerson _man;
        /// <summary>
        /// These stay null when the room is closed, so every use below first returns on Closed.
        /// </summary>
        private FrameAnimation _boy, _screen, _cafe, _sparks;

        private bool Closed
        {
            // With no running world, the difficulty reads as -1 and the room counts as open. For
            // example, difficulty 2 is closed, while 3 or no session is open.
            get { var d = App?.Session?.World?.Difficulty ?? -1; return d < 3 && d != -1; }
        }

        private string Lib => Closed ? "room/nowerb.gli" : "room/werbung.gli";
        protected override string Library => Lib;
        protected override string Background => "WERBUNG";
        protected override int DefaultDialogPartner => Closed ? -1 : Talkers.Werbung;

        protected override void OnCreate()
        {
            if (Closed) return;
            // Eight clips are indexed 0 to 7, and the string on each clip links it to other clip
            // indexes; clips 4 to 6 carry the Talking and Listening moods used during dialog.
            _man = new SmackerPerson(Assets, App.Audio, 0);
            _man.Clip(0, "WA_copyC.smk", 290, 240, Mood.Idle, "A9:0 A3:1 A2:2 E1:3", 1, 1, 0, 0, true, "wa_copyc.raw");
            _man.Clip(1, "WA_copy.smk", 290, 240, Mood.Idle, "A9:0 E1:3", 1, 1, 0, 0, true, "wa_copy.raw");
            _man.Clip(2, "WA_wait.smk", 290, 240, Mood.Idle, "A9:0 E1:3", 1, 1, 30, 60, true, null);
            _man.Clip(3, "WA_turn.smk", 290, 240, Mood.Idle, "A9:4 E1:4 E1:5", 1, 1, 0, 0, false, null);
            _man.Clip(4, "WA_redeA.smk", 290, 240, Mood.Talking, "A9:4 E1:5 E1:7", 1, 1, 0, 0, true, null);
            _man.Clip(5, "WA_redeW.smk", 290, 240, Mood.Listening, "A9:5 A1:6 E1:4 E1:7", 1, 1, 2, 2, true, null);
            _man.Clip(6, "WA_redeK.smk", 290, 240, Mood.Listening, "A9:5 E1:4 E1:7", 1, 1, 2, 2, true, null);
            _man.Clip(7, "WA_turnZ.smk", 290, 240, Mood.Idle, "A9:0", 1, 1, 0, 0, false, null);
            var lib = Lib;
            // All animations read frames from the same library chosen by Lib; _sparks starts
            // hidden, unlike the others.
            _boy = new FrameAnimation(lib, "BOY_", 3, AnimMode.Random, 0, 25, 0, null, showFirst: true, first: 1, digits: 2);
            _screen = new FrameAnimation(lib, "SCREEN", 6, AnimMode.Repeat, 250, 4, 0, null, showFirst: true, first: 1, digits: 2);
            _cafe = new FrameAnimation(lib, "CAFE", 15, AnimMode.Repeat, 280, 3, 380, "Kaffee.raw", showFirst: true, first: 1, digits: 2);
            _sparks = new FrameAnimation(lib, "SPRATZL", 5, AnimMode.Repeat, 280, 1, 190, "Spratzel.raw", showFirst: false, first: 0, digits: 1);
        }

        protected override void OnRoomEnter() { }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) =>
            talker == Talkers.Werbung ? _man : null;

        public override void Animate(float dt)
        {
            if (Closed) return;
            // Each animation is updated here every frame; _screen is also started on demand by
            // Hotspots.
            _man.Update(dt);
            _boy.Update(dt, App.Audio);
            _screen.Update(dt, App.Audio);
            _cafe.Update(dt, App.Audio);
            _sparks.Update(dt, App.Audio);
        }

        private bool HasDiskette => App.Session?.Local.HasItem(OpenAT.Sim.Items.ItemId.Diskette) ?? false;

        protected override void Hotspots(InputState input)
        {
            // The exit is registered before the closed check, so it works in both states.
            Exit(0, 145, 70, 381);
            if (Closed)
            {
                // When closed, two small areas only play a fuse sound and register no hotspot.
                if (ClickIn(input, 178, 72, 183, 88) || ClickIn(input, 447, 85, 470, 100))
                    App.Audio.Play("SOUND/Fused.raw", 1f);
                return;
            }
            Hot(302, 257, 454, 419, ClickMan, 0, CursorLook.Hot);
            // The disk hotspot exists only while the local player lacks the diskette.
            if (!HasDiskette) Hot(74, 274, 111, 310, ClickDisk, 0, CursorLook.Hot);
            if (ClickIn(input, 287, 136, 322, 164) || ClickIn(input, 322, 131, 351, 156)
                || ClickIn(input, 354, 126, 393, 150))
                _screen.Start(App.Audio);
        }

        /// <summary>
        /// Tests a raw left-button press against an inclusive rectangle in room coordinates. For
        /// example, with RX 100 a mouse x of 400 becomes 300; y is used unchanged.
        /// </summary>
        private bool ClickIn(InputState input, int x1, int y1, int x2, int y2)
        {
            if (!input.LeftDown) return false;
            int x = input.Mouse.x - RX, y = input.Mouse.y;
            return x >= x1 && x <= x2 && y >= y1 && y <= y2;
        }

        protected override void OnClick(int id)
        {
            // Talking to the man enters the dialog with the value 1, which matches none of the
            // special entry values, so a normal greeting follows.
            if (id == ClickMan) StartDialog(Talkers.Werbung, DialogMedium.Air, 1);
            else if (id == ClickDisk) StartDialog(Talkers.Werbung, DialogMedium.Air, ClickDisk);
        }

        protected override void DrawRoom(Screen2D s)
        {
            int rx = RX;
            var w = App.Session?.World;
            // The season selects the backdrop, with season 0 when there is no world; the closed
            // library places it 4 pixels further left.
            s.Draw(Assets.Texture(Lib, "WERBUNG" + (w?.Clock.Season ?? 0)), rx + (Closed ? 491 : 495), 0);
            if (Closed) return;
            var p = w?.Local;
            // OHNEDISK is drawn over the disk spot once the player has the diskette, matching the
            // hotspot removed at 247.
            if (HasDiskette) s.Draw(Assets.Texture(Lib, "OHNEDISK"), rx + 82, 281);
            // NOSABO appears only while bit 32 of the local player's SecurityFlags is set.
            if (p != null && (p.SecurityFlags & 32) != 0) s.Draw(Assets.Texture(Lib, "NOSABO"), rx + 139, 241);
            _boy.Draw(s, Assets, rx + 486, 139);
            _screen.Draw(s, Assets, rx + 287, 77);
            _cafe.Draw(s, Assets, rx + 161, 30);
            _sparks.Draw(s, Assets, rx + 388, 79);
            // The man is drawn last so he sits above every animation.
            _man.Draw(s, rx, 0);
        }
    }
}
