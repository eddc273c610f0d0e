/*
 * Handles and paints the 40-pixel bar at the bottom of the virtual screen. Update first registers
 * hit rectangles for the bar's active parts on every call. It then sets the cursor and tooltip for
 * the part under the mouse and sets the session clock's speed-up factor. Finally it acts on left
 * and right clicks, consuming the input and returning true when it did. Press records which
 * right-hand icon was clicked, and Draw shows that icon pressed for 0.4 seconds of unscaled time.
 * Money goes through MoneyText, and the options and statistics actions are assignable static
 * delegates.
 */
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.UI
{
    /// <summary>The status bar along the bottom of the virtual screen: player logo, game speed,
    /// clock, money, six item slots and the advisor repeat and options buttons on the right.</summary>
    public sealed class StatusBar
    {
        public const int Height = 40;

        int _pressedIcon;
        float _pressedUntil;

        public int Top(Screen2D s) => s.Height - Height;

        /// <summary>
        /// True while the clock is before GameClock.DayStart on any date after 0; during that time
        /// the options and statistics buttons do nothing.
        /// </summary>
        static bool Before9(GameApp app)
            => app.Session != null && app.Session.World.Clock.Time < GameClock.DayStart && app.Session.World.Clock.Date > 0;

        public bool Update(IStatusBarHost host, InputState input)
        {
            GameApp app = host.App;
            GameSession session = app.Session;
            if (session == null) return false;
            Screen2D s = app.Screen;
            int top = Top(s), width = s.Width;
            Vector2Int local = input.Mouse;
            GameUi ui = app.Ui;
            Player me = session.Local;
            // Hit areas are registered on every call, even when the mouse is above the bar; empty
            // item slots get none.
            ui.Targets.AddBar(0, top, 79, top + Height - 1);
            ui.Targets.AddBar(80, top, 242, top + 19);
            ui.Targets.AddBar(80, top + 20, 242, top + Height - 1);
            for (int i = 0; i < Inventory.Slots; i++)
                if (Inventory.At(me, i) != Inventory.Empty)
                    ui.Targets.AddBar(248 + 60 * i, top, 248 + 60 * i + 59, top + Height - 1);
            ui.Targets.AddBar(width - 30, top, width - 1, top + 19);
            ui.Targets.AddBar(width - 30, top + 20, width - 1, top + Height - 1);
            // With the mouse above the bar, the clock factor falls back to 1 and nothing else is
            // handled.
            if (local.y < top) { session.Driver.ClockClickFactor = 1; return false; }

            // modal blocks the clock speed-up, the tutorial button, options, statistics and item
            // discarding, but not the game speed or advisor repeat clicks.
            bool modal = host.IsDialogOpen || host.Menus.IsOpen;
            int row = local.y - top;
            // The rightmost 30 pixels hold the advisor repeat button in the top row and options
            // below it; the repeat tooltip shows only when there is something to repeat.
            if (local.x >= width - 30)
            {
                if (row < 20)
                {
                    if (app.Advisors.HasLast)
                    {
                        ui.Cursor = CursorLook.Hot;
                        ui.Tooltip.Set(2100);
                    }
                }
                else
                {
                    ui.Cursor = CursorLook.Hot;
                    ui.Tooltip.Set(1000);
                }
            }
            else if (local.x < 80 && host is RoomScreen room && room.RoomId == RoomIds.Statistics)
                ui.Cursor = CursorLook.Exit;                              // the statistics room's way out
            else if (local.x < 80) { ui.Cursor = CursorLook.Hot; ui.Tooltip.Set(2102); }
            else if (local.x <= 102 && row < 20) { ui.Cursor = CursorLook.Hot; ui.Tooltip.Set(1003); }
            else if (local.x <= 242 && row < 20) { ui.Cursor = CursorLook.Hot; ui.Tooltip.Set(1001); }
            else if (local.x <= 242) { ui.Cursor = CursorLook.Hot; ui.Tooltip.Set(1002); }
            else if (local.x >= 248 && local.x < 608)
            {
                // The x range 248–607 splits into six 60-pixel slots: x = 370 gives (370 − 248) /
                // 60 = 2.
                int slot = (local.x - 248) / 60;
                int item = Inventory.At(me, slot);
                if (item != Inventory.Empty) { ui.Cursor = CursorLook.Hot; ui.Tooltip.Set(2000 + item); }
            }

            session.Driver.ClockClickFactor = 1;
            // Holding the left button over the clock row speeds the clock by 5, and the right
            // button by 20 unless a pad is active. Anything else, including an open modal, leaves
            // the factor at 1.
            if (local.x >= 102 && local.x <= 255 && row < 20 && !modal)
                session.Driver.ClockClickFactor = input.LeftHeld ? 5
                    : input.RightHeld && !input.PadActive ? 20 : 1;

            // The tutorial button takes its click before the other buttons, ends the tutorial and
            // shows icon 3 pressed.
            if (Tutorial.TutorialView.Active && !modal && Tutorial.TutorialView.OverButton(width, local, top))
            {
                ui.Cursor = CursorLook.Hot;
                ui.Tooltip.Set(2101);
                if (input.LeftDown && !input.Consumed)
                {
                    Press(3);
                    Tutorial.TutorialView.Cancel(app);
                    input.Consume();
                    return true;
                }
            }

            // Input consumed earlier this frame, such as by an open menu, gets no click handling
            // here.
            if (input.Consumed) return false;
            if (input.LeftDown)
            {
                if (local.x >= 78 && local.x <= 101 && row < 20)
                {
                    // A left click steps the game speed up, wrapping 3 to 0. The right click below
                    // adds 3 mod 4, which steps down and wraps 0 to 3.
                    me.GameSpeed = (me.GameSpeed + 1) % 4;
                    input.Consume();
                    return true;
                }
                if (local.x >= 80 && local.x <= 242 && row >= 20)
                {
                    // Opens zooming from screen point (100, 470) at 0.17 scale; a click made while
                    // a menu is open is still consumed.
                    if (!host.Menus.IsOpen) host.Menus.Open(new KontoauszugMenu(), new Vector2Int(100, 470), 0.17f, true);
                    input.Consume();
                    return true;
                }
                // Clicks in the right column are always consumed, even when Before9 or a modal
                // makes them do nothing.
                if (local.x >= width - 30)
                {
                    if (row >= 20)
                    {
                        if (!modal && !Before9(app)) { Press(2); OpenOptions(app); }
                    }
                    else if (app.Advisors.HasLast) { Press(1); app.Advisors.RepeatLast(); }
                    input.Consume();
                    return true;
                }
                if (local.x >= 248 && local.x < 608)
                {
                    int slot = (local.x - 248) / 60;
                    int item = Inventory.At(me, slot);
                    // A left click uses the item unless a menu is open.
                    if (item != Inventory.Empty && !host.Menus.IsOpen) host.UseItem(slot, item);
                    input.Consume();
                    return true;
                }
                // x below 78 is the logo area, which opens statistics.
                if (local.x < 78)
                {
                    if (!modal && !Before9(app)) OpenStatistics(app);
                    input.Consume();
                    return true;
                }
            }
            if (input.RightDown)
            {
                if (local.x >= 78 && local.x <= 101 && row < 20)
                {
                    me.GameSpeed = (me.GameSpeed + 3) % 4;
                    input.Consume();
                    return true;
                }
                if (local.x >= 248 && local.x < 608 && !modal)
                {
                    int slot = (local.x - 248) / 60;
                    int item = Inventory.At(me, slot);
                    if (item != Inventory.Empty)
                    {
                        string name = app.Assets.StdText.Get("Tool", 2000 + item) ?? "";
                        // A right click asks for confirmation before discarding. The slot index is
                        // fixed when the box opens, and the box zooms out from just above that
                        // slot.
                        host.Menus.Open(RequestMenu.Create(RequestMenu.KillItem, new object[] { name }, () => DiscardItem(me, slot)),
                            new Vector2Int(250 + slot * 60, 446), 0.17f, true);
                    }
                    input.Consume();
                    return true;
                }
            }
            return false;
        }

        // A read-only inventory drops the item through the item view; an array stays as it is;
        // any other list clears the slot.
        static void DiscardItem(Player p, int slot)
        {
            System.Collections.Generic.IList<int> items = Inventory.Get(p);
            if (items.IsReadOnly)
            {
                Rooms.Items.ItemUseView.Drop(GameApp.Instance, p, slot);
                return;
            }
            if (items is int[]) return;
            // A slot index past the end of the list is ignored.
            if (slot < items.Count) items[slot] = Inventory.Empty;
        }

        void Press(int icon)
        {
            _pressedIcon = icon;
            // Unscaled time keeps the pressed look for 0.4 s, whatever the game time scale is.
            _pressedUntil = Time.unscaledTime + 0.4f;
        }

        public void Draw(Screen2D s, IStatusBarHost host, InputState input)
        {
            GameApp app = host.App;
            GameSession session = app.Session;
            UiKit k = app.Ui.Kit;
            int top = Top(s), width = s.Width;

            s.FillRect(new RectInt(0, top, width, Height), Color.black);
            s.Draw(k.Std("STATLIN0"), 0, top);
            Texture2D mid5 = k.Std("STATLIN5");
            // The middle strip stretches from x 608 to 32 pixels short of the right edge, sampled
            // without its 8-pixel borders and tinted grey. At width 800 it is 160 wide; at 640 or
            // less it is skipped.
            int midX = 608, midW = width - 32 - midX;
            if (midW > 0) s.DrawScaled(mid5, new Rect(midX, top, midW, Height),
                new Rect(8, 0, mid5.width - 16, mid5.height), new Color32(200, 200, 200, 255));
            Texture2D right = k.Std("STATLIN6");
            s.Draw(right, width - right.width, top);

            // Without a session only the empty frame is drawn.
            if (session == null) return;
            World w = session.World;
            Player me = session.Local;

            // player logo
            s.Draw(k.Std("LOGO" + Mathf.Clamp(me.Index, 0, 6)), 7, top + 3);
            // game speed clock
            s.Draw(k.Std("CLOCK" + Mathf.Clamp(me.GameSpeed, 0, 3)), 79, top);

            // Hovering over the clock or money row highlights it while nothing modal is open.
            bool blocked = host.IsDialogOpen || host.Menus.IsOpen;
            Vector2Int mp = input.Mouse;
            // These hover highlights use x 78–241, slightly different from the click areas.
            if (!blocked && mp.x >= 78 && mp.x <= 241 && mp.y >= top && mp.y < top + 20)
                s.Draw(k.Std("TIMEHIGH"), 78, top);
            if (!blocked && mp.x >= 78 && mp.x <= 241 && mp.y >= top + 20 && mp.y < top + Height)
                s.Draw(k.Std("GELDHIGH"), 78, top + 21);

            // weekday and clock, then money
            k.Cash.Draw(s, 110, top + 2, app.Assets.StdText.Get("Schd", 3000 + w.Clock.DisplayWeekday) + "  " + w.Clock.ClockText.Trim());
            // Balances from a billion upward show in millions.
            string cash = MoneyText(app, me.Money);
            k.Cash.Draw(s, 110, top + 21, cash);

            // item slots: empty slots show the plain strip
            for (int i = 0; i < Inventory.Slots; i++)
            {
                int item = Inventory.At(me, i);
                // An item without its two-digit image, e.g. ITEM07 for item 7, falls back to the
                // plain middle strip.
                Texture2D icon = item != Inventory.Empty && k.HasStd("ITEM" + item.ToString("00"))
                    ? k.Std("ITEM" + item.ToString("00")) : mid5;
                s.Draw(icon, 248 + 60 * i, top);
            }

            // tutorial / repeat / options icons on the right
            int rightX = width - right.width + 1;
            // press covers whichever icon Press last recorded; the icon number selects which one
            // shows pressed.
            bool press = Time.unscaledTime < _pressedUntil;

            // The tutorial button sits left of the repeat button
            if (Tutorial.TutorialView.Active && k.HasStd("TUT01"))
            {
                Texture2D tut = k.Std("TUT01");
                // The tutorial icon ends at rightX.
                int tx = rightX - tut.width;
                s.Draw(tut, tx, top);
                if (press && _pressedIcon == 3) s.Draw(k.Std("TUT03"), tx + 8, top + 11);
                else if (!blocked && Tutorial.TutorialView.OverButton(width, mp, top))
                    s.Draw(k.Std("TUT02"), tx + 8, top + 11);
            }
            if (app.Advisors.HasLast)
            {
                // Unlike the options icon, the repeat hover ignores whether a modal is open.
                bool over = mp.x >= width - 30 && mp.y >= top && mp.y < top + 20;
                s.Draw(k.Std(press && _pressedIcon == 1 ? "REPEAT03" : over ? "REPEAT02" : "REPEAT01"), rightX, top + 1);
            }
            // Any y from the lower row downward counts as over the options icon.
            bool optionsOver = !blocked && mp.x >= width - 30 && !(mp.y < top + 20);
            s.Draw(k.Std(press && _pressedIcon == 2 ? "STAT03" : optionsOver ? "STAT02" : "STAT01"), rightX, top + 21);
        }

        /// <summary>The bank balance with thousands separators; from a billion on in millions with a short unit.</summary>
        public static string MoneyText(GameApp app, long money)
        {
            // Example: 1 234 567 890 becomes 1 234 followed by the unit text, e.g. "1.234 Mio"
            // with '.' separators; the division truncates toward zero.
            if (System.Math.Abs(money) >= 1000000000)
            {
                string mio = app.Assets.Texts("ein_ger.res").Get(1000, 1001) ?? "Mio";
                return UiKit.Thousands(money / 1000000) + " " + mio;
            }
            return UiKit.Thousands(money);
        }

        /// <summary>
        /// As assignable static fields, these can be replaced to change what the options and
        /// statistics buttons do.
        /// </summary>
        public static System.Action<GameApp> OpenOptions = app => app.OpenOptions(OptionsPage.Start);
        /// <summary>Toggles the statistics room.</summary>
        public static System.Action<GameApp> OpenStatistics = app => app.Rooms.ToggleRoom(119);
    }
}
