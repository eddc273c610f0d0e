/*
 * Runs the auction board room, where up to seven city slips and seven gate slips lie on the table,
 * each showing the current bidder's airline and price. Clicking a slip the local player may bid on
 * sends a BidCommand through the world, carrying the copy of that slot taken when the room was
 * entered. Hotspots takes at most one slip under the mouse, gates first, matching the paint order
 * in DrawRoom. While the postcard is there it can be picked up, and an animated fly takes off when
 * the mouse passes over it.
 */
using OpenAT.Sim;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Items;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;
namespace OpenAT.View.Rooms.Tafel
{
    [Room(RoomIds.Tafel)]
    [ScreenName("tafel")]
    public sealed class TafelRoom : RoomScreen
    {
        private const string Lib = "room/tafel.gli";

        /// <summary>
        /// Slot n of the cities clicks as 100+n and of the gates as 200+n; the postcard's three
        /// areas share one id.
        /// </summary>
        private const int ClickCity = 100;
        private const int ClickGate = 200;
        private const int ClickPostcard = 800;

        private SmackerPerson _fly;
        /// <summary>
        /// -1 while no flight is pending; set to 2 on take-off and reset to -1 when clip 4 starts,
        /// so one hover starts one flight.
        /// </summary>
        private int _flyStart = -1;

        /// <summary>
        /// Copies of the board's slips taken on entering the room, one per slot, passed along with
        /// each bid.
        /// </summary>
        private readonly AuctionSlip[] _entryCities = new AuctionSlip[7];
        private readonly AuctionSlip[] _entryGates = new AuctionSlip[7];

        protected override string Library => Lib;
        protected override string Background => "TAFEL";

        protected override void OnCreate()
        {
            _fly = new SmackerPerson(Assets, App.Audio, 0);
            _fly.Clip(0, "FlyW01.smk", 554, 253, Mood.Idle, "A9:0 A9:1", 5, 9, 0, 0, true, null);
            _fly.Clip(1, "FlyW02.smk", 554, 253, Mood.Idle, "A9:0 A9:1", 6, 9, 0, 0, true, null);
            _fly.Clip(2, "Fly.smk", 554, 253, Mood.Idle, "A9:3", 1, 1, 0, 0, false, "Fly.raw");
            _fly.Clip(3, "FlyOut.smk", 554, 253, Mood.Idle, "A9:4", 9, 9, 200, 600, false, null);
            _fly.Clip(4, "FlyB.smk", 554, 253, Mood.Idle, "A9:0", 1, 1, 0, 0, false, "FlyB.raw")
                .OnStart = () => _flyStart = -1;
        }

        protected override void OnRoomEnter()
        {
            var board = App.Session?.World.Auctions;
            if (board == null) return;
            // Needs at least seven slips of each kind on the board.
            for (int n = 0; n < 7; n++)
            {
                _entryCities[n] = board.Cities[n].Clone();
                _entryGates[n] = board.Gates[n].Clone();
            }
        }

        public override void Animate(float dt) => _fly.Update(dt);

        private World W => App.Session?.World;

        /// <summary>
        /// Hit test with inclusive edges. The slip's size comes from its paper texture, one of
        /// three chosen by slot % 3, and the mouse is taken relative to RX. r is set even on a
        /// miss.
        /// </summary>
        private bool InSlip(Vector2Int pos, int slot, out RectInt r)
        {
            Texture2D tex = Assets.Texture(Lib, "ZETTEL0" + (4 + slot % 3));
            r = new RectInt(pos.x, pos.y, tex.width, tex.height);
            Vector2Int m = App.InputNow.Mouse;
            int x = m.x - RX, y = m.y;
            return x >= r.xMin && x <= r.xMax && y >= r.yMin && y <= r.yMax;
        }

        protected override void Hotspots(InputState input)
        {
            Vector2Int m = input.Mouse;
            int hx = m.x - RX;
            // the fly: hovering over it while it idles makes it take off
            if (hx >= 500 && hx <= CanvasWidth && m.y >= 280 && m.y <= 424
                && _flyStart < 0 && _fly.ActiveClip <= 1)
            {
                _flyStart = 2;
                _fly.Decision = 2;
            }
            World w = W;
            if (w != null)
            {
                Player p = w.Local;
                bool found = false;
                // Only the first slip under the mouse is taken, gates before cities, as the gate
                // slips are drawn over them. An overlapped slip gets no hotspot even if the top one
                // is not biddable.
                for (int n = 0; n < 7 && !found; n++)
                {
                    AuctionSlip a = w.Auctions.Gates[n];
                    // A gate slot is empty when ObjectId is -1, a city slot when ObjectId is
                    // negative.
                    if (a.ObjectId != -1 && InSlip(TafelLayout.GateSlot(n), n, out RectInt r))
                    {
                        found = true;
                        // A slip whose bidder is already the local player is not clickable.
                        if (a.Player != p.Index)
                            Hot(r.xMin, r.yMin, r.xMax, r.yMax, ClickGate + n,
                                look: CursorLook.Hot);
                    }
                }
                for (int n = 0; n < 7 && !found; n++)
                {
                    AuctionSlip a = w.Auctions.Cities[n];
                    if (a.ObjectId >= 0 && InSlip(TafelLayout.CitySlot(n), n, out RectInt r))
                    {
                        found = true;
                        // A city also needs Rank 0 in the local player's RentCities, and ObjectId
                        // indexes that table.
                        if (a.Player != p.Index && p.RentCities[a.ObjectId].Rank == 0)
                            Hot(r.xMin, r.yMin, r.xMax, r.yMax, ClickCity + n,
                                look: CursorLook.Hot);
                    }
                }
            }
            // the postcard lies on the table; three areas cover it
            if (PostcardThere)
            {
                Hot(25, 317, 188, 410, ClickPostcard, look: CursorLook.Hot);
                Hot(116, 299, 182, 334, ClickPostcard, look: CursorLook.Hot);
                Hot(37, 385, 116, 425, ClickPostcard, look: CursorLook.Hot);
            }
            Exit(580, 369, 639, 423);
        }

        protected override void OnClick(int id)
        {
            World w = W;
            if (w == null) return;
            if (id == ClickPostcard)
            {
                w.Execute(new PickUpItemCommand(w.LocalPlayer, ItemId.Postcard));
                return;
            }
            // The postcard is handled first because its id 800 lies above ClickGate. Otherwise id
            // 203 is gate slot 3 and id 104 is city slot 4.
            bool city = id < ClickGate;
            int n = id - (city ? ClickCity : ClickGate);
            w.Execute(new BidCommand(w.LocalPlayer, city ? AuctionKind.City : AuctionKind.Gate,
                n, city ? _entryCities[n] : _entryGates[n]));
        }

        /// <summary>
        /// Decides both whether the postcard has hotspots and, when false, whether NOCARD is drawn
        /// over the postcard.
        /// </summary>
        private bool PostcardThere
        {
            get
            {
                World w = W;
                return w != null && w.Items.Postcard && !w.Local.SeligTrust && w.Difficulty != 0;
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;
            World w = W;
            if (!PostcardThere)
                s.Draw(Assets.Texture(Lib, "NOCARD"), ox + 16, 290);
            if (w != null)
            {
                // Cities are drawn first and gates over them, as Hotspots assumes. A city slip
                // shows only while the local player's RentCities rank for it is 0.
                for (int n = 0; n < 7; n++)
                {
                    AuctionSlip a = w.Auctions.Cities[n];
                    if (a.ObjectId >= 0 && w.Local.RentCities[a.ObjectId].Rank == 0)
                        DrawSlip(s, ox, TafelLayout.CitySlot(n), n, a, city: true);
                }
                for (int n = 0; n < 7; n++)
                {
                    AuctionSlip a = w.Auctions.Gates[n];
                    if (a.ObjectId != -1) DrawSlip(s, ox, TafelLayout.GateSlot(n), n, a, city: false);
                }
            }
            // The fly is drawn last, over the slips.
            _fly.Draw(s, ox);
        }

        private void DrawSlip(Screen2D s, int ox, Vector2Int pos, int slot, AuctionSlip a, bool city)
        {
            Texture2D tex = Assets.Texture(Lib, "ZETTEL0" + (4 + slot % 3));
            int x = ox + pos.x, y = pos.y;
            s.Draw(tex, x, y);
            BitmapFont f = App.Ui.Kit.SmallBlack;
            World w = W;
            // The airline is shown only for a bidder in slots 0..3 and is blank otherwise; a city
            // id beyond the city list likewise leaves the name blank.
            string airline = a.Player >= 0 && a.Player < 4 ? w.Players[a.Player].Airline ?? "" : "";
            string price = UiKit.Money(a.Price);
            if (city)
            {
                f.Draw(s, x + tex.width / 2, y + 36, Std("Misc", 2501), TextAlign.Center);
                string name = a.ObjectId < w.Data.Cities.Count ? w.Data.Cities.All[a.ObjectId].Name : "";
                f.Draw(s, x + tex.width / 2, y + 58, name, TextAlign.Center);
                f.Draw(s, x + 13, y + 85, airline, TextAlign.Left);
                f.Draw(s, x + 13, y + 100, price, TextAlign.Left);
            }
            else
            {
                // The gate number is shown from 1, so ObjectId 0 is formatted as 1.
                f.Draw(s, x + tex.width / 2, y + 33, DialogText.Format(Std("Misc", 2500), (long)(a.ObjectId + 1)), TextAlign.Center);
                f.Draw(s, x + 13, y + 75, airline, TextAlign.Left);
                f.Draw(s, x + 13, y + 90, price, TextAlign.Left);
            }
        }

        /// <summary>
        /// Missing texts become empty strings.
        /// </summary>
        private string Std(string group, int id) => Assets.StdText.Get(group, id) ?? "";
    }
}
