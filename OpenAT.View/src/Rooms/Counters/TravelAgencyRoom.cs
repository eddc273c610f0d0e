/*
 * Runs the travel-agency passenger counter on the shared order-counter base, with animated figures
 * and looping sounds. OnCreate builds the snake only in SnakeMode, and builds the spider only when
 * the snake exists and the player has no spider, so _spider is never set without _snake. Frame 11
 * of the spider's crawl clip starts the snake's eat clip and sets _snakeStrikes. The spider is
 * clickable only before that, and picking it up sends the spider and snake back to their rest
 * clips. The wave loop started on entering is stopped on leaving.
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

// The travel-agency counter: the clerk, the monitor and, in harder worlds,
// the snake in its tank. While the player has no spider, one crawls out of
// its jar and can be picked up before the snake gets it. Waves play in a loop.

namespace OpenAT.View.Rooms.Counters
{
    [Room(RoomIds.Reisebuero)]
    [ScreenName("travelagency")]
    public sealed class TravelAgencyRoom : OrderCounterRoom
    {
        private static readonly Vector2Int[] Pos = {
            V(499, 79), V(439, 212), V(420, 116), V(532, 250), V(453, 289), V(535, 150),
        };
        private const int ClickSpider = 20;
        private SmackerPerson _girl;
        private SmackerPerson _monitor;
        private SmackerPerson _snake;
        private SmackerPerson _spider;
        private AudioSource _waves;
        /// <summary>
        /// True from frame 11 of the spider's crawl until either snake clip that clears it starts,
        /// or the spider is picked up. While true, the spider hotspot is off.
        /// </summary>
        private bool _snakeStrikes;

        protected override string Library => "room/reiseb.gli";
        protected override string Background => "REISEB";
        protected override OfferBoard Board => OfferBoard.TravelAgency;

        private static Vector2Int V(int x, int y) => new Vector2Int(x, y);

        protected override Vector2Int[] SlotPos => Pos;
        protected override Vector2Int TipPos => new Vector2Int(160, 125);
        protected override bool Open => CounterHours.TravelAgencyOpen(W);

        /// <summary>
        /// Difficulty 0 gives no snake, while any positive value or -1 enables it.
        /// </summary>
        private bool SnakeMode => W != null && (W.Difficulty > 0 || W.Difficulty == -1);
        /// <summary>
        /// With no session this counts as holding a spider, so no spider is built.
        /// </summary>
        private bool HasSpider => App.Session?.Local.HasItem(ItemId.Spider) ?? true;

        protected override void OnCreate()
        {
            _girl = new SmackerPerson(Assets, App.Audio);
            _girl.Clip(0, "RBwait.smk", 200, 227, Mood.Idle, "A5:0 A2:1 A3:3", 1, 1, 40, 80, true);
            _girl.Clip(1, "RBdrehH.smk", 200, 227, Mood.Idle, "A1:2");
            _girl.Clip(2, "RBdrehF.smk", 200, 227, Mood.Idle, "A1:0");
            _girl.Clip(3, "RBtaste.smk", 200, 227, Mood.Idle, "A1:0").OnFrame =
                f => { if (f == 4) _monitor.Decision = Random.Range(0, 4); };
            _monitor = new SmackerPerson(Assets, App.Audio);
            string[] prop = { "MoniR.smk", "MoniRE.smk", "MoniRC.smk", "MoniRD.smk" };
            for (int i = 0; i < 4; i++)
                _monitor.Clip(i, prop[i], 170, 318, Mood.Idle, "A1:" + i, 1, 1, 0, 0, true);
            // These early returns also skip the spider, so the spider code can rely on _snake.
            if (!SnakeMode) return;
            _snake = new SmackerPerson(Assets, App.Audio);
            _snake.Clip(0, "SnakW.smk", 564, 213, Mood.Idle, "A8:0 A2:1", 1, 1, 20, 80, true)
                .OnStart = () => _snakeStrikes = false;
            _snake.Clip(1, "SnakZung.smk", 564, 213, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "snakzung.raw");
            _snake.Clip(2, "SnakEat.smk", 494, 194, Mood.Idle, "A1:0", 1, 1, 0, 0, true, "snakeat.raw")
                .OnStart = () => _snakeStrikes = false;
            if (HasSpider) return;
            _spider = new SmackerPerson(Assets, App.Audio);
            _spider.Clip(0, "BLASEW.smk", 380, 320, Mood.Idle, "A9:0 A1:1 A2:2", 3, 3, 20, 60, true);
            _spider.Clip(1, "Spider.smk", 380, 320, Mood.Idle, "A1:2", 1, 1, 0, 0, true)
                .OnFrame = f => { if (f == 11 && _snake != null) { _snakeStrikes = true; _snake.Decision = 2; } };
            _spider.Clip(2, "BLASEW.smk", 380, 320, Mood.Idle, "A9:0 A2:1 A1:2", 9, 9, 198, 198, true);
            // Both waiting clips share one Decide: they keep looping until the player holds a
            // spider, and then switch to clip 2.
            _spider.Clips[0].Decide = _spider.Clips[2].Decide = () => HasSpider ? 2 : -1;
        }

        protected override void OnRoomEnter()
        {
            base.OnRoomEnter();
            SetBackgroundFx(0, "Pap3.raw", 25000, 0, 100);
            // The two effects use separate channels, 0 and 1, so the second one does not replace
            // the first.
            SetBackgroundFx(1, "moeve.raw", 50000, 0, 100);
            _waves = App.Audio.PlayLoop("SOUND/wellen.raw", 0.4f);
        }

        protected override void OnLeaveRoom()
        {
            base.OnLeaveRoom();
            // The loop handle from OnRoomEnter is released here, so repeated visits do not stack
            // wave sounds.
            if (_waves != null) App.Audio.StopLoop(_waves);
        }

        public override void Animate(float dt)
        {
            base.Animate(dt);
            _girl.Update(dt);
            _monitor.Update(dt);
            _snake?.Update(dt);
            _spider?.Update(dt);
        }

        protected override void Hotspots(InputState input)
        {
            if (PanelBlocksHotspots()) return;
            Exit(0, 0, 80, 439);
            CardHotspots();
            TabHotspots();
            // The spider can be clicked only during clip 1, before the snake strikes, and while
            // the player lacks a spider.
            if (_spider != null && !_snakeStrikes && _spider.ActiveClip == 1 && !HasSpider)
            {
                int fr = _spider.Frame;
                // The click box follows the crawl: frames 0 to 9 use the first rectangle, frames
                // 10 to 14 use the second, and from frame 15 there is none.
                if (fr < 10) Hot(327, 322, 415, 389, ClickSpider, 0, CursorLook.Hot);
                else if (fr < 15) Hot(407, 365, 455, 410, ClickSpider, 0, CursorLook.Hot);
            }
        }

        protected override void OnClick(int id)
        {
            if (id == ClickSpider)
            {
                var s = App.Session;
                // If the pickup is refused, the animations are left alone.
                if (!s.World.Execute(new PickUpItemCommand(s.Local.Index, ItemId.Spider)).Ok) return;
                _spider.Decision = 2;
                // _snake is set whenever the ClickSpider hotspot exists, since _spider is only
                // built after it.
                _snake.Decision = 0;
                _snakeStrikes = false;
                return;
            }
            if (TabClick(id)) return;
            if (id >= 0 && id < 6) Take(id);
        }

        protected override void DrawRoom(Screen2D s)
        {
            _monitor.Draw(s, RX, 0);
            _girl.Draw(s, RX, 0);
            _spider?.Draw(s, RX, 0);
            // The snake is drawn after the spider so that its strike covers it.
            _snake?.Draw(s, RX, 0);   // over the counter, behind the cards
            if (W == null) return;
            for (int slot = 0; slot < 6; slot++)
            {
                if (Fly[slot] >= 0)
                {
                    var c = FlyCard[slot];
                    // Flying cards use the point (590, CanvasHeight), while the last-minute room
                    // uses x 16.
                    if (c != null) DrawCard(s, slot, c.From, c.To, new Vector2Int(590, CanvasHeight));
                }
                else if (SlotFilled(slot))
                {
                    var c = Offer(slot);
                    DrawCard(s, slot, c.From, c.To);
                }
            }
            DrawTabs(s);
        }

        /// <summary>
        /// Places the panel at (4, 4) for this room.
        /// </summary>
        protected override Vector2Int PanelHome => new Vector2Int(4, 4);

        protected override void DrawOfferTip(Screen2D s)
        {
            if (Hover < 0 || IsDialogOpen || Menus.IsOpen || !SlotFilled(Hover)) return;
            var c = Offer(Hover);
            DrawOrderTip(s, c.From, c.To, c.Persons, 0, c.Date, c.LastDate, c.Premium, c.Penalty);
        }
    }
}
