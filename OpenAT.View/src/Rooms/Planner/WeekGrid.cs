using OpenAT.Sim;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Rooms.Planner {
    /// <summary>
    /// The hour × day calendar shared by the pocket timetable and the week plan, drawn
    /// from the SCHED frames of gli/glstd.gli: weekday captions, the flight bars, the
    /// status bands, and the now-line.
    /// </summary>
    public static class WeekGrid {
        /// <summary>
        /// One column per hour, 6 px wide, and one row per day, 19 px high. A day row is therefore
        /// 24 × 6 = 144 px.
        /// </summary>
        const int GridX = 24, GridY = 17, CellW = 6, CellH = 19;

        public static readonly Color32 FerryDots = new Color32( 60,  60,  60, 255);
        public static readonly Color32 NowLine = new Color32(210,   0,   0, 255);

        public static Texture2D Sched(GameAssets a, int frame) {
            return a.Texture("gli/glstd.gli", "SCHED" + (frame + 1).ToString("00"));
        }

        public static void DrawBackground(Screen2D s, GameAssets a, UiKit kit, World w,
                                          Vector2Int o, int hoverRow, bool enhanced) {
            s.Draw(Sched(a, 0), o.x + 21, o.y - 2);
            int today = w.Clock.Date;
            for (int row = 0; row < 7; row++) {
                (row == hoverRow ? kit.SmallRed : kit.SmallBlack).Draw(s, o.x + 2,
                        o.y + CellH + CellH * row,
                        a.StdText.Get("Schd", 3000 + PlannerRoom.Weekday(w, today + row)) ?? "",
                        TextAlign.Left);
            }
            // One pixel per ten minutes, because an hour is 6 px. For example, 13:30 gives 81 px
            // of shading on today's row, capped at the full 144 px.
            int cols = w.Clock.MinuteOfDay / 10;
            s.FillRect(new RectInt(o.x + GridX, o.y + GridY,
                Mathf.Min(144, cols), CellH), new Color32(0, 0, 0, 80));
            if (enhanced) {
                // Capped at 143 so that the line stays on the last pixel of the row just before
                // midnight.
                s.FillRect(new RectInt(o.x + GridX + Mathf.Min(143, cols),
                    o.y + GridY - 1, 1, 20), NowLine);
            }
        }

        public static void DrawEntries(Screen2D s, GameAssets a, UiKit kit, World w,
                                       FlightEntry[] f, Vector2Int o, bool enhanced,
                                       IFont codes = null) {
            string Code(int id) {
                return w.City(id)?.ShortCode ?? "?";
            }
            int today = w.Clock.Date;
            // Times are absolute hours, date × 24 + hour. The view runs from today's hour 0
            // through hour 23 of the seventh day.
            int view0 = today * 24;
            int view1 = view0 + 7 * 24 - 1;
            // Reads exactly 60 entries, so f must hold at least that many.
            for (int i = 0; i < 60; i++) {
                FlightEntry e = f[i];
                // Kind 0 is an empty slot. Flights wholly outside the seven days are skipped.
                if (e.Kind == 0 || e.LandAbs < view0 || e.StartAbs > view1) {
                    continue;
                }
                // Start and landing hours are both inclusive. For example, a start at 10 and a
                // landing at 12 gives 3 cells.
                int cells = e.LandAbs - e.StartAbs + 1;
                // Flights no longer in the future are drawn with the lock mark.
                bool past = !e.IsFuture(today, w.Clock.Hour);
                // One bar per day a flight touches.
                for (int seg = e.StartAbs; seg <= e.LandAbs;) {
                    // Splits at midnight. For example, start 46 and land 50 gives hours 46–47 on
                    // one row and 48–50 on the next.
                    int dayStart = seg - seg % 24;
                    int segEnd = Mathf.Min(e.LandAbs, dayStart + 23);
                    int row = dayStart / 24 - today;
                    if (row >= 0 && row < 7) {
                        // left is where cell 0 of the whole bar would sit on this row, so on a
                        // continuation row it lies left of the grid. For start 46 on the row of
                        // day 48, it is 12 px before the grid, and DrawBar skips cells 0 and 1.
                        int left = o.x + GridX + (e.StartAbs - dayStart) * CellW;
                        int top = o.y + GridY + row * CellH;
                        DrawBar(s, a, kit, left, top, e.Kind, cells, Code(e.From), Code(e.To),
                            e.Okay, past, seg - e.StartAbs, segEnd - e.StartAbs, codes);
                        // Ferry flights get a dotted line, one dot every 2 px, inset by 1 px at
                        // each end of the piece.
                        if (enhanced && e.Kind == 3) {
                            for (int x = left + (seg - e.StartAbs) * CellW + 1;
                                 x < left + (segEnd - e.StartAbs + 1) * CellW - 1;
                                 x += 2) {
                                s.FillRect(new RectInt(x, top + CellH - 4, 1, 1), FerryDots);
                            }
                        }
                        // The gate warning appears once, on the piece where the flight starts.
                        if (e.GateWarning && seg == e.StartAbs) {
                            s.Draw(Sched(a, 18), o.x + GridX + (seg - dayStart) * CellW, top + 2);
                        }
                    }
                    seg = segEnd + 1;
                }
            }
        }

        /// <summary>
        /// Calls segment once per on-screen day segment of an entry, with its board rect,
        /// in the same pieces DrawEntries draws by.
        /// </summary>
        public static void Segments(World w, FlightEntry e, Vector2Int o,
                                    System.Action<RectInt> segment) {
            int today = w.Clock.Date;
            for (int seg = e.StartAbs; seg <= e.LandAbs;) {
                int dayStart = seg - seg % 24;
                int segEnd = Mathf.Min(e.LandAbs, dayStart + 23);
                int row = dayStart / 24 - today;
                if (row >= 0 && row < 7) {
                    // Unlike DrawEntries, the rect starts at the piece itself, not at the bar's
                    // cell 0.
                    segment(new RectInt(o.x + GridX + (seg - dayStart) * CellW,
                            o.y + GridY + row * CellH,
                            (segEnd - seg + 1) * CellW, CellH));
                }
                seg = segEnd + 1;
            }
        }

        /// <summary>
        /// Draws one flight bar, cell by cell, from its end and middle frames; okay
        /// flights of kinds 2 and 4 get the status band, and locked bars the lock mark.
        /// </summary>
        public static void DrawBar(Screen2D s, GameAssets a, UiKit kit,
                                   int x, int y, int kind, int cells, string fromCode, string toCode,
                                   int okay, bool locked, int firstCell = 0,
                                   int lastCell = int.MaxValue, IFont codes = null) {
            // First frame of the five-frame set for each kind: start, second, middle,
            // second-to-last, end. Kind 3 uses its own frames instead.
            int firstFrame = kind == 4 ? 20 :
                             kind == 2 ? 6 :
                             kind == 1 ? 1 : 11;
            // Only cells from firstCell to lastCell are drawn, so one call can draw a single day's
            // piece of a longer bar.
            for (int c = 0; c < cells; c++) {
                if (c < firstCell || c > lastCell) {
                    continue;
                }
                int frame;
                if (kind == 3) {
                    // Ferry bars alternate two middle frames instead of using a second and a
                    // second-to-last.
                    frame = c == 0 ? 11 :
                            c == cells - 1 ? 15 :
                            (c % 2 == 1) ? 13 : 14;
                } else {
                    // The checks run in this order, so a one-cell bar shows only its start frame
                    // and a two-cell bar shows start and end.
                    frame = firstFrame + (c == 0 ? 0 : c == cells - 1 ? 4 :
                                          c == 1 ? 1 : c == cells - 2 ? 3 : 2);
                }
                s.Draw(Sched(a, frame), x + c * CellW, y);
                if (okay != 0) {
                    if (kind == 2 || kind == 4) {
                        s.Draw(Sched(a, c == 0 ? 41 :
                                    c == cells - 1 ? 45 : 44),
                            x + c * CellW, y);
                    }
                }
            }
            // The lock mark sits on cell 1. It needs a bar of at least two cells and a piece that
            // contains that cell.
            if (locked && cells > 1 && firstCell <= 1 && lastCell >= 1) {
                s.Draw(Sched(a, 17), x + CellW, y + 1);
            }
            // The codes go in the font asked for, or else in a small one chosen by bar width.
            DrawBarCodes(s, kit, x, y, cells, fromCode, toCode, firstCell, lastCell, codes);
        }

        /// <summary>
        /// On a bar, the departure code belongs to its first cell and the destination
        /// to its last.
        /// </summary>
        static void DrawBarCodes(Screen2D s, UiKit kit, int x, int y, int cells,
                                 string fromCode, string toCode, int firstCell, int lastCell,
                                 IFont codes) {
            // len is the index of the last cell. Fewer than 4 counts as narrow and more than 6 as
            // wide.
            int len = cells - 1;
            bool narrow = len < 4;
            bool wide = len > 6;
            IFont font = codes ?? (narrow ? kit.VerySmall : kit.SmallBlack);
            if (font == null) {
                return;
            }
            // The small default font is lifted 2 px to sit level on narrow bars. A font passed in
            // by the caller is not lifted.
            int lift = narrow && codes == null ? 2 : 0;
            int fromCells = narrow ? 2 : wide ? 4 : 3;
            // The departure code is drawn only if this piece starts the bar and reaches far enough
            // to hold it: 2, 3 or 4 cells by width, at most to the last cell.
            if (firstCell == 0 && lastCell >= Mathf.Min(fromCells, len)) {
                font.Draw(s, x + (wide ? 6 : 2), y + 1 + lift, fromCode, TextAlign.Left);
            }
            // A piece cut from the front of a bar shows the destination only when enough
            // of the bar remains after the cut.
            int fromEnd = cells - 1;
            // Cells left from the cut to the end of the bar. For an uncut bar this is unlimited,
            // so the code always fits.
            int afterCut = firstCell > 0 ? fromEnd - firstCell : int.MaxValue;
            if (lastCell >= fromEnd) {
                int textCells = 2;
                // The destination needs more than 2 cells after the cut. On narrow bars, exactly 2
                // is enough.
                if (afterCut > textCells || narrow && afterCut == textCells) {
                    font.Draw(s, x + cells * CellW + (wide ? -4 : 1) + lift,
                        y + 10, toCode, TextAlign.Right);
                }
            }
        }
    }
}
