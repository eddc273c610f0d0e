/*
 * Runs the bank room and the popup in which the local player sets their dividend. Both read player
 * and world data from App.Session and change game state only through World.Execute commands. The
 * room animates two bankers, a plant and a fly, and draws a share-price line chart on the wall for
 * each of up to four players. While the mouse is over a chart, Update stores that player in
 * _tipPlayer, and DrawOverlay later reads it to draw a share tooltip. The plant and fly are linked
 * through _flyCaught and the plant's Decision.
 */
using System.Globalization;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.Sim;
using OpenAT.View.UI.Dialog;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI.Menus;
using OpenAT.View.Screens;
using UnityEngine;

namespace OpenAT.View.Rooms.Bank
{
    /// <summary>
    /// Copies the player's dividend when it opens, lets the player edit that copy with the
    /// calculator, and sends the value to the simulation only when the set button is pressed.
    /// </summary>
    public sealed class DividendMenu : PopupMenu
    {
        private const string Lib = "gli/form.gli";
        /// <summary>
        /// Working copy of the dividend. After a calculator entry it is always between 0 and 25.
        /// </summary>
        private int _dividend;
        /// <summary>
        /// True while the calculator is open, so the hover band stays lit even when the mouse
        /// leaves the field.
        /// </summary>
        private bool _editing;

        public override int Type => MenuIds.SetRendite;
        public override Vector2Int Size => new Vector2Int(330, 160);
        public override Texture Background => Assets.Texture(Lib, "FORM");
        private Player P => App.Session.Local;

        public override void OnOpen()
        {
            // Reloading from the player means a value that was edited but not set is discarded the
            // next time the menu opens.
            _dividend = P.Dividend;
        }

        public override void Update(InputState input, Vector2Int l)
        {
            // Menu-local rectangles. The dividend field here is the same 180..325 × 35..49 area
            // that Draw highlights.
            bool hDiv = Hot(l, 180, 35, 325, 49, 4320, CursorLook.Hot);
            bool hSet = Hot(l, 237, 125, 304, 156, 4300, CursorLook.Hot);
            bool hBack = Hot(l, 153, 133, 208, 159, 4301, CursorLook.Hot);
            // Hover is evaluated every frame so the cursor updates, but actions happen only on a
            // left press.
            if (!input.LeftDown) return;
            // The entry is clamped before the int cast, so 40 becomes 25 and -3 becomes 0. Both
            // the confirm and cancel callbacks clear _editing.
            if (hDiv) { _editing = true; Host.Calculator.Open(ScreenPos + new Vector2Int(322, 15), v => { _dividend = (int)System.Math.Max(0, System.Math.Min(v, 25)); _editing = false; }, () => _editing = false); }
            else if (hSet)
            {
                // Sends the working copy, keyed by the player's index.
                App.Session.World.Execute(new OpenAT.Sim.Finance.SetDividendCommand(P.Index, _dividend));
                App.Audio.Play("SOUND/pap2.raw", 1f);
                Close();
            }
            else if (hBack) Close();
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            var dark = Kit.BankBlack;
            var p = P;
            // Counts only the shares held by others, not the player's own. For example, 1000
            // issued with 400 owned gives 600.
            long shares = p.SharesIssued - p.SharesOwned[p.Index];
            Kit.BankRed.Draw(s, x + 56, y + 10, Std("Akti", 2000));
            // The band is drawn while editing, or when the mouse is over the field and no
            // calculator is open.
            if (_editing || (!Host.Calculator.IsOpen && l.x >= 180 && l.x <= 325 && l.y >= 35 && l.y <= 49)) HoverBand(s, new RectInt(x + 180, y + 35, 145, 14));
            dark.Draw(s, x + 56, y + 37, Std("Akti", 2001));
            dark.Draw(s, x + 56, y + 50, Std("Akti", 2002));
            dark.Draw(s, x + 56, y + 63, Std("Akti", 2003));
            Kit.SmallBlack.Draw(s, x + 320, y + 37, UiKit.Unit(UiKit.UnitPercent, _dividend), TextAlign.Right);
            // The dividend times outside shares. With dividend 5 and 600 shares this shows 3000.
            dark.Draw(s, x + 320, y + 50, UiKit.Money(_dividend * shares), TextAlign.Right);
            // The same product divided by 365 with integer truncation, so 3000 shows as 8.
            dark.Draw(s, x + 320, y + 63, UiKit.Money(_dividend * shares / 365), TextAlign.Right);
            // Buttons are drawn by the shared ShareMenu helper, so they must sit where the hSet
            // and hBack rectangles expect them.
            ShareMenu.DrawButtons(s, x, y, l, Assets);
        }
    }

    /// <summary>
    /// Registered under the bank room id, and the attribute gives the screen the name "bank".
    /// </summary>
    [Room(RoomIds.Bank)]
    [ScreenName("bank")]
    public sealed class BankRoom : RoomScreen
    {
        private const string Lib = "room/bank.gli";

        /// <summary>
        /// Ids passed to Hot in Hotspots and matched in OnClick. ClickMoney is also passed as par1
        /// to the dialog.
        /// </summary>
        private const int ClickBanker1 = 10;
        private const int ClickBanker2 = 11;
        private const int ClickMoney = 20;

        private SmackerPerson _man;
        private SmackerPerson _woman;
        private SmackerPerson _plant;
        private SmackerPerson _fly;
        /// <summary>
        /// Monitor animation clock. It wraps every 5 × 6.4 = 32 seconds.
        /// </summary>
        private float _monitorT;
        private const int MonitorFrames = 5;
        private const float MonitorFrameSeconds = 6.4f;
        /// <summary>
        /// Set by the plant's clip 1 at frame 8 and read in Animate and by the fly's clip 2.
        /// Nothing in this class resets it.
        /// </summary>
        private bool _flyCaught;

        protected override string Library => Lib;
        protected override string Background => "BANK";
        protected override int DefaultDialogPartner => Talkers.Banker1;

        /// <summary>
        /// One 0xRRGGBB colour per player index, 0 to 3.
        /// </summary>
        private static readonly uint[] ChartColours = { 0x0080ff, 0x00ff40, 0xff0000, 0xffff00 };
        /// <summary>
        /// Together with the next three arrays, this describes one quadrilateral per player index.
        /// Charts interpolate left to right between the left and right corners, and bottom to top
        /// between the edges.
        /// </summary>
        private static readonly Vector2Int[] TopLeft =
        {
            new Vector2Int(388, 41), new Vector2Int(414, 49),
            new Vector2Int(388, 99), new Vector2Int(414, 99),
        };
        private static readonly Vector2Int[] TopRight =
        {
            new Vector2Int(408, 47), new Vector2Int(427, 50),
            new Vector2Int(408, 99), new Vector2Int(427, 99),
        };
        private static readonly Vector2Int[] BottomLeft =
        {
            new Vector2Int(388, 94), new Vector2Int(414, 92),
            new Vector2Int(388, 152), new Vector2Int(414, 146),
        };
        private static readonly Vector2Int[] BottomRight =
        {
            new Vector2Int(408, 94), new Vector2Int(427, 94),
            new Vector2Int(408, 148), new Vector2Int(427, 142),
        };

        private static Vector2Int V(int x, int y) => new Vector2Int(x, y);

        protected override void OnCreate()
        {
            // The man and woman are returned by PartnerAnimation as the faces of the two bankers
            // in dialogs.
            _man = new SmackerPerson(Assets, App.Audio);
            _man.Clip(0, "BM_Wait.smk", 430, 160, Mood.Idle, "A6:0 A4:1 E1:2", 2, 4, canCancel: true);
            _man.Clip(1, "BM_Scrib.smk", 430, 160, Mood.Idle, "A1:0");
            _man.Clip(2, "BM_Turn.smk", 430, 160, Mood.Idle, "A1:4 E1:3 E1:4");
            _man.Clip(3, "BM_RedeW.smk", 430, 160, Mood.Listening, "A9:3 A2:8 E1:4 E1:7", 2, 5, canCancel: true);
            _man.Clip(4, "BM_Rede.smk", 430, 160, Mood.Talking, "A9:5 E1:3 E1:7", canCancel: true);
            _man.Clip(5, "BM_Taste.smk", 430, 160, Mood.Talking, "A1:6 E1:3 E1:7", sound: "BM_Taste.raw");
            _man.Clip(6, "BM_Rede.smk", 430, 160, Mood.Talking, "A9:6 A1:5 E1:3 E1:7", canCancel: true);
            _man.Clip(7, "BM_TurnZ.smk", 430, 160, Mood.Idle, "A1:0");
            _man.Clip(8, "BM_RedeK.smk", 430, 160, Mood.Listening, "A1:3 E1:4 E1:7", 1, 1, 1, 1, canCancel: true);

            _woman = new SmackerPerson(Assets, App.Audio);
            _woman.Clip(0, "BF_Wait.smk", 252, 150, Mood.Idle, "A6:0 A4:1 E1:2", 2, 4, canCancel: true);
            _woman.Clip(1, "BF_Work.smk", 252, 150, Mood.Idle, "A1:0", 1, 3);
            _woman.Clip(2, "BF_Turn.smk", 252, 150, Mood.Idle, "A1:3 E1:4");
            _woman.Clip(3, "BF_RedeW.smk", 252, 150, Mood.Listening, "A3:3 A2:7 A1:5 E1:4 E1:6", 5, 5, canCancel: true);
            _woman.Clip(4, "BF_Rede.smk", 252, 150, Mood.Talking, "A9:4 E1:3 E1:6", canCancel: true);
            _woman.Clip(5, "BF_Taste.smk", 252, 150, Mood.Listening, "A1:3 E1:3 E1:4 E1:7");
            _woman.Clip(6, "BF_RedeW.smk", 252, 150, Mood.Idle, "A1:3 A1:4 A1:8", 1, 1, 7, 7);
            _woman.Clip(7, "BF_RedeK.smk", 252, 150, Mood.Listening, "A1:3 E1:3 E1:4 E1:7", 1, 1, 1, 1);
            _woman.Clip(8, "BF_RedeW.smk", 252, 150, Mood.Idle, "A1:3 A1:4 A1:9", 1, 1, 7, 7);
            _woman.Clip(9, "BF_TurnZ.smk", 252, 150, Mood.Idle, "A9:0");

            _plant = new SmackerPerson(Assets, App.Audio);
            _plant.Clip(0, "BlumW.smk", 406, 122, Mood.Idle, "A9:0 A2:2 A2:3", 1, 1, 30, 50, canCancel: true);
            // The eating clip latches _flyCaught at frame 8.
            _plant.Clip(1, "Blum.smk", 406, 122, Mood.Idle, "A1:2", sound: "SnakEat.raw").OnFrame = f => { if (f == 8) _flyCaught = true; };
            _plant.Clip(2, "BlumZug.smk", 406, 122, Mood.Idle, "A1:0", sound: "BlumZug.raw");
            _plant.Clip(3, "BlumZugB.smk", 406, 122, Mood.Idle, "A6:0", canCancel: true, sound: "BlumZugB.raw");

            _fly = new SmackerPerson(Assets, App.Audio);
            _fly.Clip(0, "", 504, 99, Mood.Idle, "A5:1 A5:4", canCancel: true);
            _fly.Clip(1, "fliege.smk", 504, 99, Mood.Idle, "A5:2", 3, 6, canCancel: true);
            // At frame 24, if the fly is still free, it sets the plant's Decision to 1, the index
            // of the plant's eating clip.
            _fly.Clip(2, "fliege.smk", 504, 99, Mood.Idle, "A5:2 E1:3", 3, 6, canCancel: true).OnFrame = f => { if (f == 24 && !_flyCaught) _plant.Decision = 1; };
            _fly.Clip(3, "", 504, 99, Mood.Listening, "A5:3", 1, 1, 99, 99, canCancel: true);
            _fly.Clip(4, "", 504, 99, Mood.Idle, "A5:4", 1, 1, 99, 99, canCancel: true);
        }

        protected override void OnRoomEnter()
        {
            // Two looping background sounds on channels 0 and 1, each with its own interval.
            SetBackgroundFx(0, "Tippen.raw", 12000);
            SetBackgroundFx(1, "printer.raw", 30000);
            var s = App.Session;
            // Session can be null. When it is set, the room reports that the local player entered
            // the bank.
            if (s != null)
                s.World.Execute(new OpenAT.Sim.Finance.EnterBankCommand(s.World.LocalPlayer));
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) => talker switch
        {
            Talkers.Banker2 => _woman,
            Talkers.Banker1 => _man,
            _ => null
        };

        public override void Animate(float dt)
        {
            // The modulo keeps the timer in [0, 32) so the frame computed in DrawRoom cycles.
            _monitorT = (_monitorT + dt) % (MonitorFrames * MonitorFrameSeconds);
            _man.Update(dt);
            _woman.Update(dt);
            _plant.Update(dt);
            _fly.Update(dt);
            // The Desired check makes this run only once after the catch. The fly moves to its
            // Listening clip and the plant's Decision is cleared.
            if (_flyCaught && _fly.Desired != Mood.Listening)
            {
                _fly.SetDesired(Mood.Listening);
                _plant.Decision = -1;
            }
        }

        /// <summary>
        /// Controls both the money hotspot and the MONEY sprite, so the two stay in step.
        /// </summary>
        private bool MoneyInBin => App.Session != null && App.Session.World.MoneyInBankBin;

        protected override void Hotspots(InputState input)
        {
            // Room-coordinate rectangles for the two bankers and the exit.
            Hot(462, 207, 601, 352, ClickBanker1, look: CursorLook.Hot);
            Hot(251, 155, 335, 262, ClickBanker2, look: CursorLook.Hot);
            Exit(62, 64, 173, 186);
            if (MoneyInBin) Hot(288, 388, 326, 410, ClickMoney, look: CursorLook.Hot);
        }

        protected override void OnClick(int id)
        {
            switch (id)
            {
                case ClickBanker1: StartDialog(Talkers.Banker1, DialogMedium.Air); break;
                case ClickBanker2: StartDialog(Talkers.Banker2, DialogMedium.Air); break;
                case ClickMoney:
                    var s = App.Session;
                    // The banker only speaks about the money when the collect command reports Ok.
                    if (s != null && s.World.Execute(new OpenAT.Sim.Finance.CollectBankBinMoneyCommand(s.World.LocalPlayer)).Ok)
                        StartDialog(Talkers.Banker1, DialogMedium.Air, par1: ClickMoney);
                    break;
            }
        }

        /// <summary>
        /// Recomputed on every Update. A value of -1 means no tooltip is shown.
        /// </summary>
        private int _tipPlayer = -1;

        public override void Update(InputState input, float dt)
        {
            base.Update(input, dt);
            _tipPlayer = -1;
            Vector2Int m = input.Mouse;
            int lx = m.x - RX;
            int ly = m.y;
            // This area covers the four chart quadrilaterals. No tooltip appears while a menu or
            // dialog is open.
            if (!Menus.IsOpen && !IsDialogOpen && lx >= 378 && lx <= 436 && ly >= 33 && ly <= 160)
            {
                // Splits the area into two rows and two columns. For lx=420, ly=120:
                // row=(87/64)×2=2 and column=42/30=1, so player 3, whose quadrilateral starts at
                // (414,99).
                int row = (ly - 33) / 64 * 2;
                int player = (lx - 378) / 30 + row;
                var w = App.Session?.World;
                // Players who are out get no tooltip.
                if (w != null && player >= 0 && player < 4 && !w.Players[player].IsOut) _tipPlayer = player;
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;
            if (MoneyInBin) s.Draw(Assets.Texture(Lib, "MONEY"), ox + 281, 368);
            DrawCharts(s, ox);
            // Gives frames 1 to 5. For example, _monitorT=20 gives 20/6.4=3, plus 1, which draws
            // "MONI04".
            int frame = (int)(_monitorT / MonitorFrameSeconds) % MonitorFrames + 1;
            s.Draw(Assets.Texture(Lib, "MONI0" + frame), ox + 187, 200);
            // Drawn back to front, so the man appears above the other animations.
            _fly.Draw(s, ox); _plant.Draw(s, ox); _woman.Draw(s, ox); _man.Draw(s, ox);
        }

        private void DrawCharts(Screen2D s, int ox)
        {
            var w = App.Session?.World;
            if (w is null) return;
            for (int p = 0; p < 4; p++)
            {
                var sharePlayer = w.Players[p];
                if (sharePlayer.IsOut) continue;
                double peak = 0;
                // Scans all ten prices. Adding half raises the peak by 1.5×, so the highest price
                // reaches two-thirds of the chart height.
                for (int i = 0; i < 10; i++) peak = System.Math.Max(peak, Finite(sharePlayer.SharePrices[9 - i]));
                peak += peak / 2.0;
                // Skips players whose prices are all zero or invalid, which also avoids dividing
                // by zero.
                if (peak <= 0 || double.IsInfinity(peak)) continue;
                uint hex = ChartColours[p];
                var c = new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);
                Vector2 previous = default;
                for (int i = 0; i < 10; i++)
                {
                    // Ten points spread from t=0 to t=1. Index 9-i puts element 9 at the left and
                    // element 0 at the right.
                    float t = i / 9f;
                    float price = (float)(Finite(sharePlayer.SharePrices[9 - i]) / peak);
                    var top = Vector2.Lerp(TopLeft[p], TopRight[p], t);
                    var bottom = Vector2.Lerp(BottomLeft[p], BottomRight[p], t);
                    // A price of 100 with peak 150 gives 0.667, so the point sits two-thirds of
                    // the way up from the bottom edge.
                    Vector2 point = Vector2.Lerp(bottom, top, price);
                    if (i > 0) Line(s, ox, previous, point, c);
                    previous = point;
                }
            }
        }

        /// <summary>
        /// Turns NaN, infinity and negative prices into 0, so they cannot distort peaks or
        /// coordinates.
        /// </summary>
        private static double Finite(double v) => double.IsNaN(v) || double.IsInfinity(v) || v < 0 ? 0 : v;

        private static void Line(Screen2D s, int ox, Vector2 a, Vector2 b, Color32 c)
        {
            if (float.IsNaN(a.x) || float.IsNaN(a.y) || float.IsNaN(b.x) || float.IsNaN(b.y)) return;
            // One step per pixel of the longer axis, clamped to 1..CanvasWidth. From (0,0) to
            // (10,3) gives 10 steps, so 11 pixels are plotted.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y))), 1, CanvasWidth);
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)steps);
                s.FillRect(new RectInt(ox + Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), 1, 1), c);
            }
        }

        protected override void DrawOverlay(Screen2D s)
        {
            if (_tipPlayer < 0) return;
            var w = App.Session?.World;
            if (w is null) return;
            // The tooltip has a fixed room position, regardless of which chart is hovered.
            int x = RX + 163;
            int y = 23;
            s.Draw(Assets.Texture("gli/tip.gli", "BLOC1"), x, y);
            DrawShareTip(s, x, y, w, w.Local, w.Players[_tipPlayer]);
        }

        private void DrawShareTip(Screen2D s, int x, int y, World w, Player viewer, Player a)
        {
            var font = App.Ui.Kit.SmallBlack;
            // Missing texts fall back to empty strings.
            string T(int id) => Assets.StdText.Get("Akti", id) ?? "";
            void Text(int tx, int ty, string text) => font.Draw(s, x + tx, y + ty, text ?? "", TextAlign.Left);
            int index = a.Index;
            long price = (long)Finite(a.SharePrice);
            Text(32, 3, a.Airline);
            Text(32, 20, T(1000));
            for (int i = 0; i < 3; i++) Text(42, 31 + 11 * i, T(1001 + i));
            Text(98, 32, UiKit.Money(price));
            Text(98, 42, a.Dividend.ToString(CultureInfo.InvariantCulture));
            // Integer yield. Dividend 5 at price 50 shows 10. A price of 0 shows 0 instead of
            // dividing.
            Text(98, 53, UiKit.Unit(UiKit.UnitPercent, price > 0 ? a.Dividend * 100 / price : 0));
            Text(32, 75, T(1004));
            int position = 98;
            for (int i = 0; i < 3; i++)
            {
                Text(42, 86 + 11 * i, T(1005 + i));
                // The value column starts at 98, or at the widest label plus 4 pixels if that is
                // further right.
                position = System.Math.Max(position, 42 + font.Measure(T(1005 + i)) + 4);
            }
            // With no viewer, the held count and cost basis both show 0.
            long held = viewer?.SharesOwned[index] ?? 0;
            Text(position, 86, held.ToString(CultureInfo.InvariantCulture));
            Text(position, 97, UiKit.Money(viewer?.ShareCostBasis[index] ?? 0));
            Text(position, 108, UiKit.Money(price * held));
            Text(32, 130, T(1008));
            for (int i = 0; i < 4; i++)
            {
                var owner = w.Players[i];
                Text(42, 141 + i * 11, owner.Name);
                // Integer percentage. For example, 250 of 1000 shows 25.
                Text(150, 141 + i * 11, UiKit.Unit(UiKit.UnitPercent, a.SharesIssued > 0 ? owner.SharesOwned[index] * 100 / a.SharesIssued : 0));
            }
            // These axis lines pass x as the horizontal offset, and their y values already include
            // y.
            Line(s, x, new Vector2(140, y + 48), new Vector2(200, y + 48), Rgb(0x084848));
            Line(s, x, new Vector2(140, y + 79), new Vector2(140, y + 17), Rgb(0x080808));
            Line(s, x, new Vector2(140, y + 79), new Vector2(200, y + 79), Rgb(0x080808));
            long peak = 0;
            // Unlike DrawCharts, this peak is a truncated long. A peak of 101 becomes 151.
            for (int i = 0; i < 10; i++) peak = System.Math.Max(peak, (long)Finite(a.SharePrices[i]));
            peak += peak / 2;
            if (peak <= 0) return;
            Color32 color = Rgb(ChartColours[index]);
            for (int i = 0; i < 9; i++)
            {
                // Nine segments spanning x 141 to 201, using integer steps (60×1/9=6). Height is
                // 61 pixels above the baseline at y+79.
                Vector2 p = new Vector2(141 + 60 * i / 9, y + 79 - (float)(Finite(a.SharePrices[9 - i]) * 61 / peak));
                Vector2 q = new Vector2(141 + 60 * (i + 1) / 9, y + 79 - (float)(Finite(a.SharePrices[8 - i]) * 61 / peak));
                Line(s, x, p, q, color);
            }
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque Color32, the same way DrawCharts does.
        /// </summary>
        private static Color32 Rgb(uint rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
    }
}
