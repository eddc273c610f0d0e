using System;
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;
using static OpenAT.View.UI.UiKit;

namespace OpenAT.View.Rooms.ArabAir
{
    /// <summary>
    /// menuBuyKeroseneA (gli/buykero.gli) – the barrel purchase form for the chosen kind: the barrel price, tank
    /// size and the tank figures before/after the filling (scripts/rooms/arabair.cnut:480).
    /// Buying without enough cash sends the dealer back to the counter with his “no money” remark.
    /// </summary>
    public sealed class BuyKeroseneMenu : PopupMenu
    {
        private const string Lib = "gli/buykero.gli";
        private readonly KeroseneKind _kind;
        /// <summary>The number of barrels to buy, bounded by what the tank can take.</summary>
        private long _barrels;
        /// <summary>Which input cell is being typed into, -1 none.</summary>
        private int _cell = -1;

        public BuyKeroseneMenu(KeroseneKind kind)
        {
            _kind = kind;
        }

        public override int Type => MenuIds.BuyKerosin;
        public override Vector2Int Size => new Vector2Int(330, 160);
        public override Vector2Int? FixedPos => new Vector2Int(155, 140);
        public override Texture Background => Assets.Texture(Lib, "FORM");

        /// <summary>
        /// Read from the session on every access rather than stored.
        /// </summary>
        private Player P => App.Session.Local;
        private int Price => Player.PricePerBarrel(App.Session.World.Kerosene, _kind);

        /// <summary>
        /// Bounds the amount to 0..MaxKeroseneBarrels: with room for 800, an input of 1000 gives
        /// 800, and a negative input gives 0.
        /// </summary>
        private long Clamp(long b) => Math.Max(0, Math.Min(b, P.MaxKeroseneBarrels(_kind)));

        public override void Update(InputState input, Vector2Int l)
        {
            // The three cell rectangles match the highlight table in Draw.
            int cell = Hot(l, 126, 87, 198, 100, 0, CursorLook.Hot) ? 0
                : Hot(l, 198, 87, 234, 100, 0, CursorLook.Hot) ? 1
                : Hot(l, 234, 87, 327, 100, 0, CursorLook.Hot) ? 2 : -1;
            bool ok = Hot(l, 237, 125, 304, 156, 4510, CursorLook.Hot);
            bool cancel = Hot(l, 153, 133, 208, 159, 4511, CursorLook.Hot);
            // All Hot tests above run every frame before this click check, so hover is tracked
            // even without a click.
            if (!input.LeftDown)
                return;
            if (cell >= 0)
            {
                _cell = cell;
                // The callback uses the captured cell, not _cell, to choose the conversion; both
                // the result and the cancel callback clear the highlight.
                Host.Calculator.Open(ScreenPos + new Vector2Int(318, 67), v =>
                {
                    // Cell 0 is barrels as typed. Cell 1 is a percentage capped at 100: 50 on a
                    // 20000 tank gives 10000. Cell 2 is money: 5000 at price 40 gives 125, and a
                    // zero price gives 0.
                    long b = cell == 0 ? v : cell == 1 ? Math.Min(100, v) * P.Tank / 100 : Price > 0 ? v / Price : 0;
                    _barrels = Clamp(b);
                    _cell = -1;
                }, () => _cell = -1);
            }
            else if (ok)
            {
                Buy();
            }
            else if (cancel)
            {
                ReEntry = 650;
                Close();
            }
        }

        private void Buy()
        {
            World w = App.Session.World;
            long cost = Player.TankPurchaseCost(Price, _barrels);
            RoomScreen room = App.Rooms.Current;
            // -1 replaces 650 because Buy restarts the dialogue itself with 6000 or 700.
            ReEntry = -1;
            Close();
            // A zero cost skips the cash check, so an empty order goes straight to the command.
            if (cost > 0 && !P.CanAfford(cost))
            {
                room?.StartDialog(Talkers.Arab, DialogMedium.Air, 6000);
                return;
            }
            w.Execute(new BuyKeroseneCommand(P.Index, _kind, (int)_barrels));
            room?.StartDialog(Talkers.Arab, DialogMedium.Air, 700);
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            BitmapFont f = Kit.SmallBlack;
            Player p = P;
            // Share of tank capacity: 5000 of 20000 gives 25; a tank of 0 or less shows 0.
            int Pct(long v) => p.Tank <= 0 ? 0 : (int)(v * 100 / p.Tank);
            // The amount is clamped again at draw time, so the figures respect the tank's current
            // room.
            long amount = Clamp(_barrels), cost = Player.TankPurchaseCost(Price, amount);
            f.Draw(s, x + 56, y + 10, Std("Tank", 2000), TextAlign.Left);                       // kind name
            f.Draw(s, x + 56, y + 37, Std("Tank", 2010), TextAlign.Left);                       // price
            f.Draw(s, x + 200, y + 37, Money(Price), TextAlign.Right);
            f.Draw(s, x + 56, y + 50, Std("Tank", 2011), TextAlign.Left);                       // max tank
            f.Draw(s, x + 200, y + 50, Thousands(p.Tank), TextAlign.Right);
            f.Draw(s, x + 20, y + 76, Std("Tank", 2020), TextAlign.Left);                       // current
            f.Draw(s, x + 196, y + 76, Thousands(p.TankContents), TextAlign.Right);
            f.Draw(s, x + 232, y + 76, Pct(p.TankContents) + "%", TextAlign.Right);
            // the three input cells, with the selected or hovered one highlighted
            int[,] cells = { { 126, 198 }, { 198, 234 }, { 234, 327 } };
            for (int i = 0; i < 3; i++)
            {
                if (_cell == i || (l.x >= cells[i, 0] && l.x <= cells[i, 1] && l.y >= 87 && l.y <= 100))
                    s.FillRect(new RectInt(x + cells[i, 0], y + 87, cells[i, 1] - cells[i, 0], 13),
                        new Color32(32, 255, 100, 90));
            }
            f.Draw(s, x + 20, y + 89, Std("Tank", 2021), TextAlign.Left);                       // filling
            f.Draw(s, x + 196, y + 89, Thousands(amount), TextAlign.Right);
            f.Draw(s, x + 232, y + 89, Pct(amount) + "%", TextAlign.Right);
            f.Draw(s, x + 325, y + 89, Money(cost), TextAlign.Right);
            f.Draw(s, x + 20, y + 102, Std("Tank", 2022), TextAlign.Left);                      // full tank
            f.Draw(s, x + 196, y + 102, Thousands(p.TankContents + amount), TextAlign.Right);
            f.Draw(s, x + 232, y + 102, Pct(p.TankContents + amount) + "%", TextAlign.Right);
            // Bill is plain price times amount; the next line shows its difference from
            // TankPurchaseCost.
            long bill = Price * amount;
            f.Draw(s, x + 56, y + 120, Std("Tank", 2030), TextAlign.Left);                      // bill
            f.Draw(s, x + 120 + 60, y + 120, Money(bill - cost), TextAlign.Right);
            bool ok = l.x >= 237 && l.x <= 304 && l.y >= 125 && l.y <= 156;
            bool cancel = l.x >= 153 && l.x <= 208 && l.y >= 133 && l.y <= 159;
            if (ok) s.Draw(Assets.Texture(Lib, "OK"), x + 248, y + 125);
            // The cancel picture is drawn while the pointer is not over it, the reverse of the OK
            // picture.
            if (!cancel) s.Draw(Assets.Texture(Lib, "CANCEL"), x + 168, y + 137);
        }
    }
}
