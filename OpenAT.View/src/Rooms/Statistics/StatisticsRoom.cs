/*
 * Runs the statistics room, which shows a table of figures per company for the chosen group of
 * rows. A sheet can be pulled down over the table to show the ticked rows as line graphs. On entry
 * the world's figures are refreshed and the local player's StatisticsScreenState is fetched.
 * Animate, Hotspots and DrawRoom return at once while that state is null. Animate works in fixed
 * 0.05-second ticks that move the sheet, drift the shown range towards the chosen period and
 * refresh the figures every eighth tick. Hotspots records what the mouse is over, OnClick changes
 * the state, and DrawRoom paints the labels, table, sheet and buttons from both.
 */
using System.Globalization;
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;
namespace OpenAT.View.Rooms.Statistics
{
    [Room(RoomIds.Statistics)]
    [ScreenName("statistics")]
    public sealed class StatisticsRoom : RoomScreen
    {
        private const string Lib = "room/statistk.gli";

        // normal and dimmed colours of the four lines
        private static readonly Color32[] Bright = { Color32(0x0080FF), Color32(0x00FF40), Color32(0xFF0000), Color32(0xFFFF00) };
        /// <summary>
        /// Both tables are indexed by company slot 0..3. Each Dark value is the Bright one with
        /// every channel halved (0xFF to 0x7F, 0x80 to 0x40), and it is used for lines dimmed by a
        /// hovered row.
        /// </summary>
        private static readonly Color32[] Dark = { Color32(0x00407F), Color32(0x007F20), Color32(0x7F0000), Color32(0x7F7F00) };

        /// <summary>
        /// Splits a 0xRRGGBB value into its bytes and makes it fully opaque; 0x00FF40 gives (0,
        /// 255, 64, 255), since each byte cast keeps only the low eight bits.
        /// </summary>
        private static Color32 Color32(uint rgb)
        {
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }

        // the sheet pulls itself open to Down
        private const int Down = 329;
        /// <summary>
        /// Edges of the graph area relative to the sheet: DrawGraph clips from GraphT and plots
        /// leftwards from GraphR.
        /// </summary>
        private const int GraphL = 6, GraphT = 30, GraphR = 439, GraphB = 329;

        /// <summary>
        /// Per-player view settings such as group, ticks, period, company mask and sheet position;
        /// null until OnRoomEnter finds a world.
        /// </summary>
        private StatisticsScreenState _st;
        private float _sheetY;          // how far the sheet is pulled down (0 closed)
        /// <summary>
        /// Sheet travel in pixels per 0.05 s tick: positive pulls down, negative pushes up, zero
        /// means at rest.
        /// </summary>
        private float _speed;
        private float _days;            // the range drifting towards _st.Days
        /// <summary>
        /// Unspent frame time, consumed in 0.05 s ticks so the motion does not depend on the frame
        /// rate.
        /// </summary>
        private float _step;
        /// <summary>
        /// Tick counter for refreshing the figures on every eighth tick, that is every 0.4 s.
        /// </summary>
        private int _refresh;
        /// <summary>
        /// Both are -1 when nothing is under the mouse; Hotspots sets them and the drawing methods
        /// read them for highlights.
        /// </summary>
        private int _hoverRow = -1;
        private int _hoverButton = -1;
        private int _pressed = -1;      // a control that is still down in the picture
        /// <summary>
        /// Unscaled time until which _pressed still draws as pressed, 0.3 s after a click.
        /// </summary>
        private float _pressedUntil;

        protected override string Library => Lib;
        protected override string Background => "STATISTK";

        /// <summary>
        /// Null when there is no session.
        /// </summary>
        private World W => App.Session?.World;

        /// <summary>
        /// The state is taken again on every entry, and the sheet is put straight at the end saved
        /// by OnLeaveRoom without sliding; _days starts at the chosen period, so the range does not
        /// drift on entry.
        /// </summary>
        protected override void OnRoomEnter()
        {
            World w = W;
            if (w == null) return;
            // figures as of this moment
            w.UpdateStatistics();
            _st = StatisticsScreenState.Of(w.Local);
            _sheetY = _st.GraphDown ? Down : 0;
            _days = _st.Days;
        }

        protected override void OnLeaveRoom()
        {
            // Down / 2 is 164 in integer division, so a sheet left in motion is saved at the
            // nearer end and reopens there.
            if (_st != null) _st.GraphDown = _sheetY > Down / 2;
        }

        // ---- animation: the sheet and the drifting range ----------------------------------

        private StatRow[] Rows => StatisticsScreen.Groups[_st?.Group ?? 0];

        /// <summary>
        /// Runs as many 0.05 s ticks as the accumulated time allows, so a long frame catches up
        /// with several ticks.
        /// </summary>
        public override void Animate(float dt)
        {
            if (_st == null) return;
            _step += dt;
            while (_step >= 0.05f)
            {
                _step -= 0.05f;
                if (_speed != 0)
                {
                    // 1+2+3+... the stroke still to come at the present stroke
                    int dest = _speed > 0 ? Down : 0;
                    // Picks the largest stroke, at most 10 above the present speed, whose sum
                    // 1+2+...+max divided by three still fits the distance left. This makes the
                    // sheet speed up and then slow towards its end. From rest going down at 25,
                    // max starts at 35 and 35*36/2/3 = 210 fits 329, so the first stroke is 35.
                    // The next check lowers 45 to 41, since 41*42/6 = 287 fits 294.
                    float rest = Mathf.Abs(dest - _sheetY);
                    float max = Mathf.Abs(_speed) + 10;
                    while (max > 1 && max * (max + 1) / 2 / 3 > rest) max--;
                    // The stroke is at least one pixel, so the sheet always reaches its end.
                    _speed = Mathf.Sign(_speed) * Mathf.Max(1, max);
                    _sheetY += _speed;
                    // Clamping at either end also stops the motion.
                    if (_sheetY >= Down) { _sheetY = Down; _speed = 0; }
                    if (_sheetY <= 0) { _sheetY = 0; _speed = 0; }
                }
                // Moves the range by two thirds of the gap in integer division, or by the whole
                // gap once that rounds to zero. Going from 30 towards 360 the range runs 250, 322,
                // 346, 354, 358, 360.
                int d = _st.Days - (int)_days;
                if (d != 0) _days += d / 3 * 2 == 0 ? d : d / 3 * 2;
                // Every eighth tick the world figures are refreshed while the room is open.
                if (++_refresh % 8 == 0) W?.UpdateStatistics();
            }
        }

        // the label field - a line each row, five pixels above the text
        // and fourteen below its top, only where the label is written
        private int LabelRow(Vector2Int m)
        {
            // Mouse x is taken relative to the room's left edge RX; y is used as is.
            int x = m.x - RX, y = m.y;
            StatRow[] rows = Rows;
            for (int n = 0; n < rows.Length; n++)
            {
                // Blank rows can never be hit.
                if (rows[n].Kind == StatRowKind.Blank) continue;
                // The label field starts at 34 px for ordinary rows and 27 px for totals and
                // reaches to 155 px, matching where DrawLabels writes them.
                int xs = -11 + (rows[n].Kind == StatRowKind.Total ? -7 : 0);
                // Row n spans baseY-5 to baseY+14, 20 pixels, so neighbouring bands meet without
                // overlapping; row 2 covers y 91..110.
                int baseY = 56 + 20 * n, yt = baseY - 5, yb = baseY + 10 + 4;
                if (x >= 45 + xs && x <= 155 && y >= yt && y <= yb) return n;
            }
            return -1;
        }

        /// <summary>
        /// True only when fully down; the flags switch lines and the period buttons exist only
        /// then.
        /// </summary>
        private bool SheetDown => _sheetY >= Down;

        /// <summary>
        /// Recomputed on every call: the hovered label row, and the id of the last control whose
        /// Hot call matched, which the drawing methods use for highlights.
        /// </summary>
        protected override void Hotspots(InputState input)
        {
            if (_st == null) return;
            World w = W;
            Vector2Int m = input.Mouse;
            _hoverRow = LabelRow(m);
            if (_hoverRow >= 0) App.Ui.Cursor = CursorLook.Hot;

            _hoverButton = -1;
            // The handle moves with the sheet, so its hotspot is shifted by the sheet's pull.
            int sy = (int)_sheetY;

            // BUTTON: the staff handle, up = close/open
            if (Hot(190, 11 + sy, 639, 38 + sy, 100, look: CursorLook.Hot))
                _hoverButton = 100;
            // COMPANY 1..4: the flags along the counter, absent when out
            for (int n = 0; n < 4; n++)
                if (!w.Players[n].IsOut && Hot(190 + 110 * n, 370, 299 + 110 * n, 429, 110 + n, look: CursorLook.Hot))
                {
                    // Ids 110..113 are company slots 0..3; a company that is out gets no hotspot
                    // and no tooltip.
                    _hoverButton = 110 + n;
                    App.Ui.Tooltip.Set(w.Players[n].Airline + " (" + w.Players[n].Name + ")");
                }
            // TABLE / GRAPH / CURVE: A / B / C
            for (int n = 0; n < 3; n++)
                if (Hot(10 + 60 * n, 370, 65 + 60 * n, 429, 120 + n, 3300 + n, CursorLook.Hot))
                    _hoverButton = 120 + n;
            // the period buttons on the sheet
            if (SheetDown)
            {
                // At rest topOff is 9, so the zoom images drawn at topOff+2 sit at y 11, where
                // these fixed hotspots are.
                if (Hot(374, 11, 408, 36, 130, look: CursorLook.Hot)) _hoverButton = 130;
                if (Hot(412, 11, 446, 36, 131, look: CursorLook.Hot)) _hoverButton = 131;
            }
        }

        public override void Update(InputState input, float dt)
        {
            // a row of the label field switches its line on or off
            if (_st != null && input.LeftDown && !input.Consumed && !Menus.IsOpen
                && !IsDialogOpen && input.Mouse.y < CanvasHeight)
            {
                int row = LabelRow(input.Mouse);
                if (row >= 0)
                {
                    // Consumed before base.Update runs, so handlers that test Consumed skip this
                    // press.
                    input.Consume();
                    _st.Click(row, input.Shift);
                    App.Audio.Play("SOUND/change.raw", 1f);
                }
            }
            base.Update(input, dt);
        }

        protected override void OnClick(int id)
        {
            // Every click draws its control as pressed for 0.3 s of unscaled time.
            _pressed = id;
            _pressedUntil = Time.unscaledTime + 0.30f;

            if (id == 100)
            {
                // Pushes up when fully down or already going down, and otherwise pulls down. A
                // second click therefore reverses a sheet in motion in either direction.
                _speed = SheetDown || _speed > 0 ? -25 : 25;
                return;
            }
            if (id >= 110 && id <= 113)
            {
                // the flags only switch lines with the sheet down
                if (SheetDown) _st.PlayerMask ^= 1 << (id - 110);
                return;
            }
            if (id >= 120 && id <= 122) { _st.Group = id - 120; return; }    // TABLE / GRAPH / CURVE
            // Only the chosen period jumps here; the shown range then drifts to it in Animate.
            if (id == 130) _st.Days = StatisticsScreen.StepPeriod(_st.Days, -1);    // BUTTON29
            if (id == 131) _st.Days = StatisticsScreen.StepPeriod(_st.Days, 1);    // BUTTON30
        }

        // ---- drawing ----------------------------------------------------

        protected override void DrawRoom(Screen2D s)
        {
            if (_st == null) return;
            World w = W;
            int ox = RX;

            DrawDayLabel(s, ox, w);
            DrawLabels(s, ox);
            // the table underneath while the sheet hasn't reached the counter
            if (_sheetY < Down) DrawTable(s, ox, w);
            // Calls run in paint order, so each later one covers the earlier ones.
            if (_sheetY > 0) DrawSheet(s, ox, w);
            DrawButtons(s, ox, w);
            // the topsaver last: the sheet slides under it
            s.Draw(Assets.Texture(Lib, "TOPSAVER"), ox + 374, 0);
        }

        private void DrawDayLabel(Screen2D s, int ox, World w)
        {
            BitmapFont font = App.Ui.Kit.DialogPartner;
            // Clock.Date counts from zero, so the label shows it plus one.
            string text = (w.Clock.Date + 1) + ". " + Std("STAT", 9000);
            // in some missions the days left take turns with it every three seconds
            int diff = w.Difficulty;
            if (diff == 13 || diff == 14 || diff == 16)
            {
                if ((int)(Time.unscaledTime / 3) % 2 == 1)
                {
                    // The days left are counted to day 30 for difficulty 14 and to day 21
                    // otherwise. Difficulty 13 on Date 5 gives 16, and a count of exactly 1 picks
                    // the singular text.
                    int range = (diff == 14 ? 30 : 21) - w.Clock.Date;
                    text = Format(Std("STAT", range == 1 ? 9011 : 9010), range);
                }
            }
            font.Draw(s, ox + 97, 15, text, TextAlign.Center);
        }

        /// <summary>
        /// Totals are written from x 27 and non-series rows from x 34 in the norm_pl font. Series
        /// rows are written in black from x 45, with a tick mark at x 34 when ticked.
        /// </summary>
        private void DrawLabels(Screen2D s, int ox)
        {
            StatRow[] rows = Rows;
            bool[] ticked = _st.Ticked[_st.Group];
            BitmapFont black = App.Ui.Kit.SmallBlack;
            BitmapFont underline = Assets.Font("norm_pl.mcf");
            for (int n = 0; n < rows.Length; n++)
            {
                StatRow r = rows[n];
                if (r.Kind == StatRowKind.Blank) continue;
                int y = 56 + 20 * n;
                string text = Std("STAT", r.TextId);
                if (r.Kind == StatRowKind.Total)
                {
                    underline.Draw(s, ox + 27, y, text, TextAlign.Left);
                }
                else if (!r.IsSeries)
                {
                    // not a series: nothing ticks it and nothing to switch on
                    underline.Draw(s, ox + 34, y, text, TextAlign.Left);
                }
                else
                {
                    black.Draw(s, ox + 45, y, text, TextAlign.Left);
                    if (ticked[n]) s.Draw(Assets.Texture(Lib, "HAKCHEN"), ox + 34, y);
                }
                // The hovered row gets a translucent white band across the table, only while the
                // sheet leaves the table visible.
                if (n == _hoverRow && _sheetY < Down)
                    s.FillRect(new RectInt(ox + 190, y - 7, GraphR, 21), new Color32(255, 255, 255, 70));
            }
        }

        /// <summary>
        /// Each company that is not out gets one column of right-aligned figures in its own font.
        /// Slot 0 ends at ox+294 and each later slot 109 px further right.
        /// </summary>
        private void DrawTable(Screen2D s, int ox, World w)
        {
            bool[] ticked = _st.Ticked[_st.Group];
            StatRow[] rows = Rows;
            for (int p = 0; p < 4; p++)
            {
                Player pl = w.Players[p];
                if (pl.IsOut) continue;
                BitmapFont font = App.Ui.Kit.Stat(p + 1);
                long?[] values = StatisticsScreen.TableValues(w, pl, _st.Group, ticked);
                int x = ox + 190 + 109 * (p + 1) - 5;
                for (int n = 0; n < rows.Length; n++)
                {
                    // a row without a value is left empty
                    if (values[n] == null) continue;
                    font.Draw(s, x, 56 + 20 * n, FormatValue(rows[n].Kind, values[n].Value), TextAlign.Right);
                }
            }
        }

        /// <summary>
        /// Money-like kinds go through UiKit.Money and Planes as a percent unit. Every other kind
        /// is a plain invariant integer, so the digits do not depend on the system culture.
        /// </summary>
        private static string FormatValue(StatRowKind kind, long v)
        {
            switch (kind)
            {
                case StatRowKind.Money: case StatRowKind.Asking:
                case StatRowKind.Costs:
                    return UiKit.Money(v);
                case StatRowKind.Planes:
                    return UiKit.Unit(UiKit.UnitPercent, v);
                default:
                    return v.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void DrawSheet(Screen2D s, int ox, World w)
        {
            // topOff runs from -320 when closed to 9 when fully down, sliding the sheet image into
            // the clip region that starts at y 10.
            int topOff = -320 + (int)_sheetY;
            s.PushClip(new RectInt(ox + 190, 10, 440, 360));
            s.Draw(Assets.Texture(Lib, "DECKEL"), ox + 190, topOff);

            // The drifting range is rounded and kept at least 1. Up to 30 it reads as days, and
            // beyond that as whole months of 30 days, so 100 shows 3.
            int days = Mathf.Max(1, Mathf.RoundToInt(_days));
            string range = days <= 30
                ? days + " " + Std("STAT", 9001)
                : days / 30 + " " + Std("STAT", 9002);
            App.Ui.Kit.Stat(2).Draw(s, ox + 190 + 263, topOff + 12, range, TextAlign.Left);

            DrawGraph(s, ox + 190, topOff, w, days);

            if (_hoverButton == 130 || (_pressed == 130 && Time.unscaledTime < _pressedUntil))
                s.Draw(Assets.Texture(Lib, "ZOOMOUT"), ox + 374, topOff + 2);
            if (_hoverButton == 131 || (_pressed == 131 && Time.unscaledTime < _pressedUntil))
                s.Draw(Assets.Texture(Lib, "ZOOMIN"), ox + 412, topOff + 2);
            s.PopClip();
        }

        /// <summary>
        /// Plots each ticked series row of each company that is switched on and not out, from the
        /// newest sample at the right edge back to older ones. It first scales the vertical axis
        /// over every value that could matter.
        /// </summary>
        private void DrawGraph(Screen2D s, int sx, int sy, World w, int days)
        {
            if (w.Clock.Date == 0) return;   // nothing to draw
            StatRow[] rows = Rows;
            bool[] ticked = _st.Ticked[_st.Group];
            // Beyond 30 days the samples are taken with the monthly flag, one per 30-day step.
            bool monthly = days > 30;
            // Points cannot reach back before day 0, so shown is limited to the days played so far
            // plus one.
            int shown = Mathf.Min(days, w.Clock.Date + 1);
            if (monthly && shown / 30 == 0) return;
            // nDays+1 points are drawn, and nMonths+1 samples are scanned for the vertical range,
            // which can be more. With days 360 on Date 100, 3 steps are drawn but 11 are scanned.
            int nDays = monthly ? Mathf.Min(11, shown / 30) : Mathf.Min(shown, 30);
            int nMonths = monthly ? Mathf.Min(11, (days + 29) / 30) : nDays;

            // Horizontal pixels per step across the 433 px width: 30 days give about 14.4 px, and
            // 360 days as 12 months give about 36 px.
            float range = monthly ? 433f / (days / 30f) : 433f / days;

            // the vertical range over the lines that are on -
            // a line can be out of view but still count
            long min = 0, max = 0;
            for (int p = 0; p < 4; p++)
            {
                if (w.Players[p].IsOut || (_st.PlayerMask & (1 << p)) == 0) continue;
                for (int r = 0; r < rows.Length; r++)
                {
                    if (!rows[r].IsSeries || !ticked[r]) continue;
                    for (int i = 0; i <= nMonths; i++)
                    {
                        long v = StatisticsScreen.Sample(w.Players[p], rows, r, i, monthly);
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }
                }
            }
            // min and max start at 0, so the zero line always lies inside the range; equal bounds
            // are widened by one so rangeY never divides by zero.
            if (max == min) max = min + 1;

            const int height = 299;
            float rangeY = height / (float)(max - min);
            // Maps min to sy+329 and max to sy+30. With min -100 and max 200, rangeY is about 1.0
            // and the zero line lands near sy+229.
            float zeroY = sy + 329 + min * rangeY;

            s.PushClip(new RectInt(sx + 6, sy + GraphT, 434, 300));

            bool crossZero = false;
            Texture2D[] station = new Texture2D[4];
            for (int p = 0; p < 4; p++) station[p] = Assets.Texture(Lib, "POBEL_" + (p + 1));

            // a hovered line row draws its own lines bright and dims the rest.
            // Total and blank rows dim nothing.
            bool hoverShow = _hoverRow >= 0 && rows[_hoverRow].Kind != StatRowKind.Total && rows[_hoverRow].Kind != StatRowKind.Blank;

            for (int p = 0; p < 4; p++)
            {
                if (w.Players[p].IsOut || (_st.PlayerMask & (1 << p)) == 0) continue;
                for (int r = 0; r < rows.Length; r++)
                {
                    if (!rows[r].IsSeries || !ticked[r]) continue;
                    // A hovered row that is not a series leaves every drawn line dimmed, since no
                    // series row equals it.
                    Color32 color = hoverShow && r != _hoverRow ? Dark[p] : Bright[p];
                    Vector2 last = default;
                    for (int i = 0; i <= nDays; i++)
                    {
                        long v = StatisticsScreen.Sample(w.Players[p], rows, r, i, monthly);
                        // Point i lies i steps left of the right edge, so i = 0 is the newest
                        // sample.
                        Vector2 pt = new(sx + GraphR - i * range, zeroY - v * rangeY);
                        if (i > 0)
                        {
                            Line(s, last, pt, color);
                            // Set once any segment is drawn; the white zero line is drawn only
                            // then.
                            crossZero = true;
                        }
                        // the company mark sits at the day's point
                        s.Draw(station[p], Mathf.RoundToInt(pt.x) - 2, Mathf.RoundToInt(pt.y) - 2);
                        last = pt;
                    }
                }
            }
            if (crossZero)
                s.FillRect(new RectInt(sx + 6, Mathf.RoundToInt(zeroY), 433, 1), Color.white);
            s.PopClip();
        }

        /// <summary>
        /// Plots steps+1 single pixels along the straight path, where steps is the longer axis span
        /// rounded up; from (0,0) to (10,3) it sets 11 pixels.
        /// </summary>
        private static void Line(Screen2D s, Vector2 a, Vector2 b, Color32 c)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y))));
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, (float)i / steps);
                s.FillRect(new RectInt(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), 1, 1), c);
            }
        }

        private void DrawButtons(Screen2D s, int ox, World w)
        {
            bool pressed(int id) => _pressed == id && Time.unscaledTime < _pressedUntil;
            int sy = (int)_sheetY;

            // the staff handle at the folded edge: DOWN while the
            // sheet is up, UPHIGH when it is down and hovered
            string up = null;
            if (SheetDown) up = _hoverButton == 100 ? "UPHIGH" : null;
            else if (_speed > 0 || pressed(100)) up = "DOWN";
            else if (_hoverButton == 100) up = "DOWNHIGH";
            if (up != null) s.Draw(Assets.Texture(Lib, up), ox + 190 + 200, 10 + sy);

            // hanging flags switch a line on or off, while the sheet is down
            for (int p = 0; p < 4; p++)
            {
                if (w.Players[p].IsOut) continue;
                // Until the sheet is fully down every present company shows as on; after that the
                // mask decides. An off flag that is not hovered draws nothing and leaves the
                // background showing.
                bool on = !SheetDown || (_st.PlayerMask & (1 << p)) != 0;
                bool hover = _hoverButton == 110 + p && SheetDown;
                // The suffix is SU for on and hovered, ON for on, HI for off and hovered, and
                // empty otherwise.
                string part = "SWTCH" + (p + 1) + (on ? (hover ? "SU" : "ON") : (hover ? "HI" : ""));
                if (on || hover) s.Draw(Assets.Texture(Lib, part), ox + 190 + 110 * p, 370);
            }

            // Button A's image name carries the local player's number 1..4.
            int own = w.LocalPlayer + 1;
            for (int b = 0; b < 3; b++)
            {
                bool chosen = _st.Group == b, hover = _hoverButton == 120 + b;
                // An unchosen, unhovered A shows OFF, while B and C then draw nothing.
                string state = chosen ? "ON" : hover ? "HI" : b == 0 ? "OFF" : "";
                string part = (b == 0 ? "BUTA" + own : b == 1 ? "BUTB" : "BUTC") + state;
                if (state.Length > 0) s.Draw(Assets.Texture(Lib, part), ox + 10 + 60 * b, 370);
            }
        }

        protected override void DrawOverlay(Screen2D s)
        {
            // EXIT has no button behind it; a mouse over it shows the highlighted frame
            Vector2Int m = App.InputNow.Mouse;
            bool over = m.x < 80 && m.y >= CanvasHeight;
            s.Draw(Assets.Texture(Lib, over ? "EXITHIGH" : "EXIT"), 0, CanvasHeight);
        }

        /// <summary>
        /// Missing texts become empty strings, so drawing never gets null.
        /// </summary>
        private string Std(string g, int id) => Assets.StdText.Get(g, id) ?? "";
        private static string Format(string f, params object[] a) => DialogText.Format(f, a);
    }
}
