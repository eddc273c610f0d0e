/*
 * Runs the freight offer counter on top of the shared order-counter base, which supplies the slot,
 * fly and tab machinery that the overrides here feed. Taking a crate does not drop it at once:
 * OnClick marks the slot as waiting and sets the master's Decision to 2, and frame 5 of that clip
 * calls DropTaken, which starts every waiting crate falling. Animate and OnLeaveRoom keep the
 * per-slot waiting flags and the base's Fly timers consistent. DrawRoom paints back to front:
 * forklifts, crates with ropes, a mask, then the master.
 */
using OpenAT.Sim;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Items;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.Render;
using OpenAT.View.Screens;
using UnityEngine;
using System.Linq;
using OpenAT.View.Boot;

// Offer counter for freight: up to six crates hang on ropes with a contract
// card on each. Taking one lets the master signal the forklift, which drops
// the crate away. A glue bottle lies next to the master and can be picked up.

namespace OpenAT.View.Rooms.Counters
{
    [Room(RoomIds.Fracht)]
    [ScreenName("freight")]
    public sealed class FreightRoom : OrderCounterRoom
    {
        private const string Lib = "room/fracht.gli";
        /// <summary>
        /// Top-left corner of each crate for slots 0 to 5. TextOff and RopeDx are indexed the same
        /// way, so all three arrays must keep six entries.
        /// </summary>
        private static readonly Vector2Int[] Pos = {
            V(103, 235), V(286, 12), V(268, 192), V(30, -61), V(26, 131), V(181, 57),
        };
        private static readonly Vector2Int[] TextOff = {
            V(-7, 99), V(-7, 90), V(0, 84), V(-11, 87), V(-4, 69), V(2, 59),
        };
        private static readonly int[] RopeDx = { -10, -6, -4, -4, -4, -4 };
        private const int ClickMaster = 11;
        private const int ClickGlue = 12;
        private SmackerPerson _master;
        private SmackerPerson _fork1, _fork2;
        /// <summary>
        /// True for a slot whose crate is taken but not yet dropped. It stays true until DropTaken
        /// or OnLeaveRoom clears it.
        /// </summary>
        private readonly bool[] _waitingDrop = new bool[6];

        protected override string Library => Lib;
        protected override string Background => "FRACHT";
        protected override OfferBoard Board => OfferBoard.FreightOffice;
        protected override bool FreightBoard => true;
        protected override int DefaultDialogPartner => Talkers.Fracht;

        private static Vector2Int V(int x, int y) => new Vector2Int(x, y);

        protected override Vector2Int[] SlotPos => Pos;
        protected override Vector2Int TipPos => new Vector2Int(400, 125);
        protected override float FlySeconds => 1f;

        private Texture2D Crate(int slot) => Assets.Texture(Lib, "KISTE0" + (slot + 1));

        protected override RectInt SlotRect(int slot)
        {
            var tex = Crate(slot);
            var p = Pos[slot];
            // The click area skips the top 30 pixels of the crate, and its height never drops
            // below 1. For example, a crate 20 pixels tall gives a height of 1.
            return new RectInt(p.x, p.y + 30, tex.width, Mathf.Max(1, tex.height - 30));
        }

        protected override RectInt TabRect(int slot)
        {
            var tex = Crate(slot);
            var p = Pos[slot];
            // The tab sits 30 pixels right of the crate's centre, offset by the card text offset.
            // For slot 0 its x is 103 - 7 + width/2 + 30.
            return new RectInt(p.x + TextOff[slot].x + tex.width / 2 + 30,
                p.y + TextOff[slot].y + 1, 14, 12);
        }

        protected override void OnCreate()
        {
            _master = new SmackerPerson(Assets, App.Audio);
            const int mx = 485, my = 50;
            _master.Clip(0, "FM1a.smk", mx, my, Mood.Idle, "A5:0 A3:1 E1:3", 1, 1, 0, 20, true);
            _master.Clip(1, "FM3.smk", mx, my, Mood.Idle, "A5:0 A3:1 E1:3", 1, 1, 0, 20, true);
            // Frame 5 of clip 2 is the moment the crates are released.
            _master.Clip(2, "FM2.smk", mx, my, Mood.Idle, "A1:0").OnFrame = f => { if (f == 5) DropTaken(); };
            _master.Clip(3, "FM4.smk", mx, my, Mood.Idle, "E1:4 E1:7 A1:10");
            const string leafChain = "A9:4 A2:5 A2:6 E1:7 E1:10";
            _master.Clip(4, "FM4SPaS1.smk", mx, my, Mood.Listening, leafChain, 1, 1, 0, 0, true);
            _master.Clip(5, "FM4SPaS2.smk", mx, my, Mood.Listening, "A1:4 E1:7 E1:10", 1, 1, 0, 0, true);
            _master.Clip(6, "FM4SPaS3.smk", mx, my, Mood.Listening, "A1:4 E1:7 E1:10", 1, 1, 0, 0, true);
            const string talk = "A5:7 A3:8 A2:9 A2:11 E1:4 E1:10";
            _master.Clip(7, "FMSPa1.smk", mx, my, Mood.Talking, talk, 1, 1, 0, 0, true);
            _master.Clip(8, "FMSPa2.smk", mx, my, Mood.Talking, talk, 1, 1, 0, 0, true);
            _master.Clip(9, "FMSPa3.smk", mx, my, Mood.Talking, talk, 1, 1, 0, 0, true);
            _master.Clip(10, "FM4back.smk", mx, my, Mood.Idle, "A1:0");
            _master.Clip(ClickMaster, "FMSpa4.smk", mx, my, Mood.Talking, talk, 1, 1, 0, 0, true);
            _fork1 = new SmackerPerson(Assets, App.Audio);
            _fork1.Clip(0, "Fa1.smk", 60, 240, Mood.Idle, "A1:1", 1, 1, 0, 0, true);
            _fork1.Clip(1, "", 60, 240, Mood.Idle, "A1:0", 1, 1, 10, 10, true);
            _fork2 = new SmackerPerson(Assets, App.Audio);
            _fork2.Clip(0, "", 0, 190, Mood.Idle, "A1:1", 1, 1, 10, 10, true);
            _fork2.Clip(1, "Fa2.smk", 0, 190, Mood.Idle, "A1:0", 1, 1, 0, 0, true);
        }

        protected override void OnRoomEnter()
        {
            base.OnRoomEnter();
            SetBackgroundFx(0, "Pap3.raw", 25000, 0, 100);
        }

        protected override void OnLeaveRoom()
        {
            // Clearing the waiting flags and resetting Fly before the base runs means no crate
            // stays pending or half-fallen when the room is entered again.
            for (int i = 0; i < 6; i++) { _waitingDrop[i] = false; Fly[i] = -1f; }
            base.OnLeaveRoom();
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) =>
            talker == Talkers.Fracht ? _master : null;

        private void DropTaken()
        {
            // Every waiting slot starts falling from Fly 0 at the same time, and each one plays
            // its own warning sound.
            for (int i = 0; i < 6; i++)
                if (_waitingDrop[i]) { _waitingDrop[i] = false; Fly[i] = 0f; App.Audio.Play("SOUND/Warning.raw"); }
        }

        protected override void OnFlyDone(int slot)
        {
            App.Audio.Play(UnityEngine.Random.value < 0.5f ? "SOUND/Kiste1.raw" : "SOUND/Kiste2.raw");
        }

        public override void Animate(float dt)
        {
            // Forcing Fly back to -1 before base.Animate runs each frame keeps a waiting crate
            // hanging until DropTaken sets its Fly to 0.
            for (int i = 0; i < 6; i++) if (_waitingDrop[i]) Fly[i] = -1f;
            base.Animate(dt);
            _master.Update(dt);
            _fork1.Update(dt);
            _fork2.Update(dt);
        }

        private bool GlueThere =>
            W != null && W.Items.GlueState != 2 && !(App.Session?.Local.HasItem(ItemId.Glue) ?? true);

        /// <summary>
        /// A slot counts as busy from the moment its crate is taken until its flight ends.
        /// </summary>
        private bool Busy(int i) => _waitingDrop[i] || Fly[i] >= 0f;

        protected override bool SlotBusy(int i) => Busy(i);

        protected override void Hotspots(InputState input)
        {
            if (PanelBlocksHotspots()) return;
            Hot(465, 0, 639, 309, ClickMaster, 0, CursorLook.Hot);
            Exit(620, 0, 639, 439);
            Exit(440, 357, 639, 430);
            CardHotspots();
            TabHotspots();
            // The glue hotspot exists only while GlueThere holds, which matches the NOGLUE overlay
            // that DrawRoom draws otherwise.
            if (GlueThere) Hot(567, 386, 630, 429, ClickGlue, 0, CursorLook.Hot);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickMaster)
            {
                StartDialog(Talkers.Fracht, DialogMedium.Air, 1000);
                return;
            }
            if (id == ClickGlue)
            {
                var s = App.Session;
                // While GlueState is 0, clicking the glue opens dialog 1010 instead of picking it
                // up.
                if (s.World.Items.GlueState == 0)
                {
                    StartDialog(Talkers.Fracht, DialogMedium.Air, 1010);
                    return;
                }
                s.World.Execute(new PickUpItemCommand(s.Local.Index, ItemId.Glue));
                return;
            }
            if (TabClick(id)) return;
            if (id < 0 || id >= 6) return;
            // If Take fails, no slot state changes.
            if (!Take(id)) return;
            // Fly is set to -1 so the base does not fly the crate. Animate keeps it there while
            // the slot is waiting.
            Fly[id] = -1f;
            _waitingDrop[id] = true;
            _master.Decision = 2;
        }

        protected override void DrawRoom(Screen2D s)
        {
            _fork2.Draw(s, RX, 0);
            _fork1.Draw(s, RX, 0);
            if (!GlueThere) s.Draw(Assets.Texture(Lib, "NOGLUE"), RX + 577, 396);
            if (W != null)
                for (int i = 5; i >= 0; i--)
                {
                    // A busy slot draws the FlyFreight contract, because its offer is already
                    // taken from the board.
                    var c = Busy(i) ? FlyFreight[i] : (SlotFilled(i) ? W.FreightOffice.Offers[i] : null);
                    if (c == null) continue;
                    var crate = Crate(i);
                    var p = Pos[i];
                    // The fall grows with the square of Fly. Fly 0.5 gives 150 pixels and Fly 1
                    // gives 600 pixels.
                    float fall = Fly[i] >= 0 ? Fly[i] * Fly[i] * 600f : 0f;
                    int y = p.y + (int)fall;
                    if (fall <= 0)
                    {
                        // The rope is tiled upwards from the crate until it leaves the screen.
                        var seil = Assets.Texture(Lib, "SEIL0" + (i / 2 + 1));
                        int x = RX + p.x + crate.width / 2 + RopeDx[i];
                        // Example: with p.y at 235 and a rope height of 100, tiles are drawn at
                        // 135, 35 and -65, and the loop stops at -165.
                        for (int yy = p.y - seil.height; yy > -seil.height; yy -= seil.height) s.Draw(seil, x, yy);
                    }
                    s.Draw(crate, RX + p.x, y);
                    DrawCardText(s, RX + p.x + TextOff[i].x, y + TextOff[i].y - 10, crate.width, c.From, c.To);
                    // Stamp on crates that are falling or waiting to be dropped.
                    if (Fly[i] >= 0 || _waitingDrop[i])
                        s.Draw(Assets.Texture(Lib, "STEMPEL"), RX + p.x + crate.width / 2 - 13, y + TextOff[i].y + 10);
                }
            // The mask and the master are drawn after the crates so that they cover them.
            s.Draw(Assets.Texture(Lib, "MASK"), RX + 333, 0);
            _master.Draw(s, RX, 0);
            DrawTabs(s);
        }

        protected override void DrawOfferTip(Screen2D s)
        {
            // No tip is shown for busy slots, whose board offer is already gone.
            if (Hover < 0 || IsDialogOpen || Menus.IsOpen || !SlotFilled(Hover) || Busy(Hover)) return;
            var c = W.FreightOffice.Offers[Hover];
            // The freight tip passes 0 persons plus the tonnage, with a final true flag. The
            // passenger counters pass persons and 0 instead.
            DrawOrderTip(s, c.From, c.To, 0, c.Tons, c.Date, c.LastDate, c.Premium, c.Penalty, true);
        }
    }
}
