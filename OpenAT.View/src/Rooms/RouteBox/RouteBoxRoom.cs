/*
 * The route box room builds a filtered, sorted list of route indices, draws every route on a map
 * beside a paged list, and turns clicks on map lines or list rows into rent or drop menus. Refresh
 * recomputes which routes are offered and which rows are listed. It runs on room entry, on a
 * filter change and after a rent or drop goes through. Hotspots runs before OnClick and records
 * the route, filter tab and player toggle under the cursor for OnClick to use. Page, filter and
 * per-player visibility sit in a State object kept in the local player's Extensions, so they
 * survive leaving the room.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Items;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Staff;
using OpenAT.View.Boot;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using UnityEngine;

namespace OpenAT.View.Rooms.RouteBox
{
    /// <summary>
    /// The route box: airline map with every route drawn, licensed ones in
    /// the colours of the players holding them (blue/green/red/yellow), a
    /// route list with filter tabs, and a 'HERE' marker on each mission city.
    /// </summary>
    [Room(RoomIds.RouteBox)]
    [ScreenName("routebox")]
    public sealed class RouteBoxRoom : RoomScreen
    {
        const string Lib = "room/routebox.gli";
        const int Rows = 22;
        /// <summary>
        /// Filter tabs use ids 20..22 and player toggles 30..33, so the two ranges never overlap;
        /// OnClick reads the actual tab or toggle from the fields Hotspots sets.
        /// </summary>
        const int ClickPrev = 10, ClickNext = 11, ClickFilter = 20, ClickRoute = 100, ClickToggle = 30, ClickClips = 200;

        /// <summary>
        /// View settings that persist between visits. Show holds one flag per player index, and
        /// only player 0's routes start out visible.
        /// </summary>
        sealed class State
        {
            public int Page;
            public int Filter;
            public bool[] Show = new[] { true, false, false, false };
        }

        State _st;
        /// <summary>
        /// Set in Hotspots when the cursor is over a filter tab or player toggle, and read by
        /// OnClick for the matching id range.
        /// </summary>
        int _clickFilter, _clickToggle;
        /// <summary>
        /// Indexed by route: true when the local player holds the licence or may rent the route. It
        /// stays null until Refresh runs with a world, and DrawRoom checks for that.
        /// </summary>
        bool[] _offered = null!;
        protected override string Library => Lib;
        protected override string Background => "ROUTEBOX";

        World? W => App.Session?.World;
        Player? P => App.Session?.Local;

        protected override void OnCreate()
        {
            var p = P;
            // Reuse a State stored under this key if one is there and has the right type;
            // otherwise store a new one. Without a local player the settings last only as long as
            // this screen.
            _st = p != null
                ? p.Extensions.TryGetValue("openat.routebox", out var s) && s is State st ? st : (State)(p.Extensions["openat.routebox"] = new State())
                : new State();
        }

        protected override void OnRoomEnter() => Refresh();

        void Refresh()
        {
            var w = W;
            if (w == null) return;
            int n = w.RouteTable.Count;
            // Filled for every route index, both directions included, because a click or hover can
            // land on any index.
            _offered = new bool[n];
            for (int j = 0; j < n; j++)
                _offered[j] = P!.RentRoutes[j].Licensed || RouteOps.IsRentable(w, P, j);
            _rows.Clear();
            for (int i = 0; i < n; i++)
            {
                var r = w.RouteTable[i];
                // Only routes whose From id is not above their To id are listed, so a route and
                // its reverse, when both are in the table, share one row and one map line.
                if (r.From > r.To) continue;
                bool l = P!.RentRoutes[i].Licensed;
                // Filter 0 keeps every route, filter 1 keeps offered routes not yet licensed, and
                // filter 2 keeps licensed ones.
                if (_st.Filter == 1 && (l || !_offered[i])) continue;
                if (_st.Filter == 2 && !l) continue;
                _rows.Add(i);
            }
            // Ordinal sort by departure city name, then by arrival city name.
            _rows.Sort((a, b) =>
            {
                int dd = string.CompareOrdinal(w.City(w.RouteTable[a].From).Name, w.City(w.RouteTable[b].From).Name);
                return dd != 0 ? dd : string.CompareOrdinal(w.City(w.RouteTable[a].To).Name, w.City(w.RouteTable[b].To).Name);
            });
            int pg = Pages;
            // Pulls the page back when the list shrinks; for example, page index 1 with only 5
            // rows left (Pages 1) becomes page 0.
            if (_st.Page >= pg) _st.Page = pg - 1;
        }
        /// <summary>
        /// Ceiling division with a floor of one page: 0 rows gives 1, 22 rows gives 1, 23 rows
        /// gives 2.
        /// </summary>
        int Pages => Mathf.Max(1, (_rows.Count + Rows - 1) / Rows);

        Vector2 MapPos(int cityId)
        {
            var c = W!.City(cityId);
            // Scales city map coordinates to room pixels. MapX 0 and MapY 0 give (217, 178); RX is
            // added only when drawing.
            float a = c.MapX * 1.925f * 42f / 60f + 198f;
            float b = c.MapY * 1.925f * 95f / 90f + 150f;
            return new Vector2(19f + a, 28f + b);
        }

        /// <summary>
        /// The line(s) drawn for route <paramref name="ri"/>. Most are a
        /// single straight segment; a route spanning half the map or more
        /// would otherwise cross the whole map, so it is drawn as a
        /// wrap-around: one short segment out of each edge, both ending at
        /// the same height.
        /// </summary>
        IEnumerable<(Vector2 A, Vector2 B)> Segments(int ri)
        {
            var r = W!.RouteTable[ri];
            var a = MapPos(r.From);
            var b = MapPos(r.To);
            var wa = W!.City(r.From);
            var wb = W!.City(r.To);
            // Whether to wrap is decided on the raw MapX difference, not on screen x.
            if (Mathf.Abs(wa.MapX - wb.MapX) < 180)
            {
                yield return (a, b);
                yield break;
            }
            var left = a.x < b.x ? a : b;
            var right = a.x < b.x ? b : a;
            const float L = 20f, R = 456f;
            // The crossing height is split in proportion to each end's distance from its edge. For
            // left.x 60 and right.x 416 the gap is 40 + 40, t is 0.5, and ym is the midpoint of
            // the two heights; with a zero gap the midpoint is also used.
            float gap = (left.x - L) + (R - right.x);
            float t = gap > 0 ? (left.x - L) / gap : 0.5f;
            float ym = Mathf.Lerp(left.y, right.y, t);
            yield return (left, new Vector2(L, ym));
            yield return (right, new Vector2(R, ym));
        }

        int _hover = -1;
        int _commented = -1;
        /// <summary>
        /// Captured by the route-list hotspot pass (<see cref="Hotspots"/>
        /// runs before <see cref="OnClick"/>), so the route opened by a click
        /// is the one under the cursor at press time — not whatever row a
        /// later mouse move in the same input frame left in
        /// <see cref="_hover"/>.
        /// </summary>
        int _clickRoute = -1;

        /// <summary>Rows offered by the current filter, in list order.</summary>
        List<int> _rows = new();

        static float DistToSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            var s = b - a;
            // Projects the point onto the segment, clamped to its ends; a zero-length segment
            // measures to its start.
            float t = s.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, s) / s.sqrMagnitude) : 0;
            return Vector2.Distance(p, a + s * t);
        }

        bool InfoAdvisor => P != null && P.HasAdvisor(AdvisorType.Informer);
        bool Clips => W != null && W.Items.PaperClip;

        protected override void Hotspots(InputState input)
        {
            var w = W;
            if (w == null) return;
            var m = input.Mouse;
            // Mouse x is made relative to the room origin RX; y needs no offset.
            int lx = m.x - RX, ly = m.y;
            _hover = -1;

            // The four player toggles (only your own to you until an advisor
            // looks over your shoulder, and only with the paper clip).
            for (int p = 0; p < 4 && Clips; p++)
            {
                // Other players' toggles get a hotspot only while the Informer advisor is present.
                if (p != P!.Index && !InfoAdvisor) continue;
                Vector2Int pos = TogglePos[p];
                var t = Assets.Texture(Lib, $"P{p + 1}_01");
                if (Hot(pos.x, pos.y, pos.x + t.width - 1, pos.y + t.height - 1,
                    ClickToggle + p, 0, CursorLook.Hot)) _clickToggle = p;
            }

            // Map click: nearest drawn route segment within 10 px. The left
            // cluster — toggles and paper clip — never counts as the map.
            bool map = (lx >= 9 && lx <= 200 && ly >= 268 && ly <= 434)
                       || (lx >= 230 && lx <= 361 && ly >= 254 && ly <= 387);
            if (lx >= 17 && lx <= 434 && ly >= 27 && ly <= 295 && !map)
            {
                // Only segments closer than 10 px count, and on equal distances the earlier route
                // keeps the hit.
                float best = 10f;
                int bestI = -1;
                var click = new Vector2(lx, ly);
                for (int i = 0; i < w.RouteTable.Count; i++)
                {
                    if (w.RouteTable[i].From > w.RouteTable[i].To) continue;
                    foreach ((Vector2 a, Vector2 b) in Segments(i))
                    {
                        float dd = DistToSeg(click, a, b);
                        if (dd < best) { best = dd; bestI = i; }
                    }
                }
                // The hotspot covers the whole map but is registered only when a route is near, so
                // the cursor turns hot just near lines.
                if (bestI >= 0 && Hot(17, 27, 434, 295, ClickRoute, 0, CursorLook.Hot)) { _hover = bestI; _clickRoute = bestI; }
            }

            // List rows.
            if (lx >= 461 && lx <= 632 && ly >= 29 && ly < 315)
            {
                // Rows are 13 px tall from y 29, so ly 55 is row 2; each page adds 22 to the
                // index.
                int row = (ly - 29) / 13;
                int idx = _st.Page * Rows + row;
                if (idx < _rows.Count
                    && Hot(461, 29, 632, 314, ClickRoute, 0, CursorLook.Hot))
                {
                    _hover = _rows[idx];
                    _clickRoute = _rows[idx];
                }
            }

            // The clip hotspots exist only while clips are on the map and the player does not hold
            // the paper clip.
            if (Clips && !P!.HasItem(ItemId.PaperClip))
            {
                Hot(0, 245, 36, 287, ClickClips, 0, CursorLook.Hot);
                Hot(186, 276, 214, 322, ClickClips, 0, CursorLook.Hot);
                Hot(225, 269, 245, 314, ClickClips, 0, CursorLook.Hot);
                Hot(347, 280, 383, 320, ClickClips, 0, CursorLook.Hot);
            }

            // Filter tabs.
            var tabs = new[] { (456, 328, 500, 361), (501, 330, 541, 363), (542, 331, 582, 362) };
            for (int fi = 0; fi < tabs.Length; fi++)
            {
                (int x1, int y1, int x2, int y2) = tabs[fi];
                // The selected tab gets no hotspot, so clicking it again does nothing.
                if (fi != _st.Filter && Hot(x1, y1, x2, y2, ClickFilter + fi, 4600 + fi, CursorLook.Hot)) _clickFilter = fi;
            }

            // Paging needs no Refresh because the rows do not change.
            if (_st.Page > 0) Hot(449, 314, 469, 332, ClickPrev, 0, CursorLook.Left);
            if (_st.Page < Pages - 1) Hot(607, 314, 628, 332, ClickNext, 0, CursorLook.Right);

            Exit(444, 380, 639, 439);
            AdviseHover();
        }

        void AdviseHover()
        {
            // Advice is queued only when the hovered route changes; moving off and back onto the
            // same route queues it again, since leaving sets _commented to -1.
            if (_hover == _commented) return;
            _commented = _hover;
            if (_hover < 0 || !P!.HasAdvisor(AdvisorType.Route)) return;
            var w = W!;
            // Advice text for the hovered route, plus a recommendation line
            // when there is one.
            (int text, int from, int to, int recommendation) = RouteOps.Advice(w, P, _hover);
            string? t = Assets.StdText.Get("Advi", text);
            if (t == null) return;
            // Text 8000 takes both city names, 8020 is used as it is, and every other text takes
            // only the departure city.
            string msg = text == 8000
                ? DialogText.Format(t, w.City(from).Name, w.City(to).Name)
                : text == 8020 ? t
                : DialogText.Format(t, w.City(from).Name);
            string? extra = recommendation >= 0 ? Assets.StdText.Get("Advi", recommendation) : null;
            if (extra != null) msg = msg + " " + extra;
            App.Advisors.Queue(AdvisorKind.Route, msg, AdvisorUrgency.Comment);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickPrev) { _st.Page--; App.Audio.Play("SOUND/paper.raw", 1f); return; }
            if (id == ClickNext) { _st.Page++; App.Audio.Play("SOUND/paper.raw", 1f); return; }
            // A new filter rebuilds the rows and returns to the first page.
            if (id >= ClickFilter && id < ClickFilter + 3) { _st.Filter = _clickFilter; _st.Page = 0; Refresh(); return; }
            if (id >= ClickToggle && id < ClickToggle + 4) { _st.Show[_clickToggle] = !_st.Show[_clickToggle]; return; }
            // There is no return here; the id checks that follow do not match ClickRoute.
            if (id == ClickRoute && _clickRoute >= 0) RouteClicked(_clickRoute);
            if (id == ClickClips)
            {
                var r = W!.Execute(new PickUpItemCommand(P!.Index, ItemId.PaperClip));
                // Only an "inventory-full" failure opens a menu; any other failure shows nothing.
                if (!r.Ok && r.Reason == "inventory-full")
                    Menus.Open(RequestMenu.Create(RequestMenu.Items), new Vector2Int(App.InputNow.Mouse.x - RX, App.InputNow.Mouse.y));
            }
        }

        void RouteClicked(int ri)
        {
            var w = W!;
            var r = w.RouteTable[ri];
            var rr = P!.RentRoutes[ri];
            // Menu arguments: both city names, the base rent divided by 30, and the full base
            // rent.
            object[] args = { w.City(r.From).Name, w.City(r.To).Name, r.Rent / 30L, (long)r.Rent };
            var anchor = new Vector2Int(540, 170);
            if (rr.Licensed)
            {
                // A licensed route that RouteOps reports in use gets menu 15 with no action.
                // Otherwise the drop confirmation shows the player's own rent, then drops the
                // route and refreshes.
                if (RouteOps.InUse(w, P, ri))
                    Menus.Open(RequestMenu.Create(15), anchor);
                else
                {
                    args[2] = rr.Rent / 30L;
                    args[3] = (long)rr.Rent;
                    Menus.Open(RequestMenu.Create(RequestMenu.KillRoute, args,
                        () => { w.Execute(new DropRouteCommand(P.Index, ri)); Refresh(); }), anchor);
                }
            }
            else if (!_offered[ri])
            {
                // A route that is neither licensed nor offered gets a plain menu, chosen by
                // whether DaysLow is below 7.
                Menus.Open(RequestMenu.Create(rr.DaysLow < 7 ? 16 : 14), anchor);
            }
            else
            {
                int rev = w.ReverseRouteIndex(ri);
                // The rank is taken from the reverse route when one exists; a next rank above 3
                // refuses the rental.
                if (RouteOps.NextRank(w, rev >= 0 ? rev : ri) > 3)
                    Menus.Open(RequestMenu.Create(RequestMenu.NoRentRoute1), anchor);
                else
                    Menus.Open(RequestMenu.Create(RequestMenu.RentRoute, args,
                        () => { var res = w.Execute(new RentRouteCommand(P!.Index, ri)); if (res.Ok) App.Audio.Play("SOUND/paptake.raw", 1f); Refresh(); }), anchor);
            }
        }

        void Line(Screen2D s, Vector2 a, Vector2 b, Color32 c, int thick)
        {
            // One stamp per pixel along the longer axis, at least one step; (0,0) to (10,3) gives
            // n 10 and 11 squares.
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y))));
            for (int i = 0; i <= n; i++)
            {
                var p = Vector2.Lerp(a, b, i / (float)n);
                // Each square is centred on the point: offset 0 for thickness 1, offset 1 for
                // thickness 2 or 3.
                s.FillRect(new RectInt(RX + Mathf.RoundToInt(p.x) - thick / 2, Mathf.RoundToInt(p.y) - thick / 2, thick, thick), c);
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            var w = W;
            if (w == null || _offered == null) return;
            // Hover highlights the return half too.
            int ri = _hover;
            // The reverse index lets the thickening in the passes below catch both halves of the
            // hovered pair.
            int rev = ri >= 0 ? w.ReverseRouteIndex(ri) : -1;

            var grey = new Color32(94, 94, 94, 255);
            var pink = new Color32(208, 168, 144, 255);
            // Clipped to the map area so that lines and HERE markers stay inside it.
            s.PushClip(new RectInt(RX + 19, 28, 418, 241));
            // Pass 0 draws unoffered routes, pass 1 offered ones and pass 2 licensed ones, so
            // licensed lines are painted over the others.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < w.RouteTable.Count; i++)
                {
                    var r = w.RouteTable[i];
                    if (r.From > r.To) continue;
                    bool licensed = false;
                    // A route counts as licensed here only when a shown, still-active player holds
                    // it.
                    for (int p = 0; p < 4; p++) if (_st.Show[p] && !w.Players[p].IsOut && w.Players[p].RentRoutes[i].Licensed) licensed = true;
                    int kind = licensed ? 2 : _offered[i] ? 1 : 0;
                    if (kind != pass) continue;
                    int thick = (i == ri || i == rev) ? 3 : 1; // hovered pair highlighted
                    foreach ((Vector2 a, Vector2 b) in Segments(i))
                    {
                        // Unoffered routes alternate grey and pink by the parity of their index.
                        if (kind == 0) Line(s, a, b, (i & 1) == 0 ? grey : pink, thick);
                        else if (kind == 1) Line(s, a, b, new Color32(255, 255, 255, 255), thick);
                        else
                        {
                            // Consecutive runs in the players' colours.
                            var colours = new List<Color32>();
                            for (int p = 0; p < 4; p++) if (_st.Show[p] && !w.Players[p].IsOut && w.Players[p].RentRoutes[i].Licensed) colours.Add(PlayerColour[p]);
                            // The segment is cut into equal parts, one per holder; with players 0
                            // and 1 holding a route it is half blue, then half green.
                            for (int n = 0; n < colours.Count; n++)
                                Line(s, Vector2.Lerp(a, b, n / (float)colours.Count), Vector2.Lerp(a, b, (n + 1) / (float)colours.Count), colours[n], thick + 1);
                        }
                    }
                }
            }
            foreach (int cid in w.MissionCityIds)
            {
                // City id 0 gets no marker.
                if (cid == 0) continue;
                var p = MapPos(cid);
                s.Draw(Assets.Texture(Lib, "HERE"), RX + (int)p.x - 3, (int)p.y - 3);
            }
            s.PopClip();

            // Route list.
            var f = App.Ui.Kit.SmallBlack;
            var fg = App.Ui.Kit.SmallGrey;
            for (int row = 0; row < Rows; row++)
            {
                int idx = _st.Page * Rows + row;
                if (idx >= _rows.Count) break;
                int i = _rows[idx];
                var r = w.RouteTable[i];
                int y = 29 + row * 13;
                bool licensed = P!.RentRoutes[i].Licensed;
                // The row highlight is drawn only for licensed or offered routes.
                if (i == _hover && (licensed || _offered[i])) s.FillRect(new RectInt(RX + 458, y - 1, 177, 13), new Color32(255, 255, 255, 90));
                if (licensed) s.Draw(Assets.Texture(Lib, "HAKEN"), RX + 461, y + 2);
                string name = w.City(r.From).Name + " - " + w.City(r.To).Name;
                var fnt = licensed || _offered[i] ? f : fg;
                while (name.Length > 1 && fnt.Measure(name) > 150) name = name.Substring(0, name.Length - 1);
                fnt.Draw(s, RX + 470, y, name, TextAlign.Left);
            }
            f.Draw(s, RX + 547, 316, $"{_st.Page + 1} / {Pages}", TextAlign.Center);
            if (_st.Page > 0) s.Draw(Assets.Texture(Lib, "LINKS"), RX + 451, 313);
            if (_st.Page < Pages - 1) s.Draw(Assets.Texture(Lib, "RECHTS"), RX + 607, 313);
            s.Draw(Assets.Texture(Lib, $"FILTER{_st.Filter + 1}"), RX + 453, 326);

            if (!Clips)
            {
                // No paper clip: the bare sheet, and nothing else.
                var clip = Assets.Texture(Lib, "NOPAPER");
                // The sheet is drawn against the bottom edge of the canvas.
                s.Draw(clip, RX, CanvasHeight - clip.height);
            }
            else
            {
                var mouse = App.InputNow.Mouse;
                for (int p = 0; p < 4; p++)
                {
                    if (w.Players[p].IsOut) continue;
                    Vector2Int pos = TogglePos[p];
                    var t1 = Assets.Texture(Lib, $"P{p + 1}_01");
                    // Toggles are drawn for every active player, but only the ones that can be
                    // clicked show the hover frame.
                    bool hover = mouse.x - RX >= pos.x && mouse.x - RX < pos.x + t1.width && mouse.y >= pos.y && mouse.y < pos.y + t1.height
                        && (p == P!.Index || InfoAdvisor);
                    // Frame _03 when the player's routes are shown, _02 on hover, _01 otherwise.
                    s.Draw(Assets.Texture(Lib, $"P{p + 1}" + (_st.Show[p] ? "_03" : (hover ? "_02" : "_01"))), RX + pos.x, pos.y);
                }
                DrawInfoSheet(s);
            }
        }

        static readonly Vector2Int[] TogglePos = { new(241, 267), new(248, 335), new(304, 258), new(313, 328) };
        static readonly Color32[] PlayerColour = { new(0, 128, 255, 255), new(0, 255, 64, 255), new(255, 0, 0, 255), new(255, 255, 0, 255) };

        void DrawInfoSheet(Screen2D s)
        {
            // Fills the paper-clip box for the hovered route, starting at y 279 with 11 px rows.
            if (_hover < 0) return;
            var w = W!;
            var r = w.RouteTable[_hover];
            var rr = P!.RentRoutes[_hover];
            var f = App.Ui.Kit.SmallBlack;
            int x0 = RX + 30, x1 = RX + 196;
            int y = 279;
            string S(string m, int id) => Assets.StdText.Get(m, id) ?? "";
            void Row(string n, string v) { f.Draw(s, x0, y, n, TextAlign.Left); f.Draw(s, x1, y, v, TextAlign.Right); y += 11; }
            f.Draw(s, x0, y, w.City(r.From).Name + " - " + w.City(r.To).Name, TextAlign.Left); y += 14;
            // The distance is divided by 1000 before it is shown in km.
            Row(S("Auft", 1007), UiKit.Unit(UiKit.UnitKm, w.Distance(r.From, r.To) / 1000));
            Row(S("Rout", 998), UiKit.Thousands((long)(r.Factor * 100)));
            Row(S("Rout", 999), UiKit.Thousands(r.Demand));
            // The player's own rent when licensed, otherwise the route's base rent.
            Row(S("Rout", 1006), UiKit.Money(rr.Licensed ? rr.Rent : r.Rent));
            if (rr.Licensed) Row(S("Rout", 1003), $"{rr.RouteShare}%");
            bool any = false;
            foreach (var p in w.Players) if (!p.IsOut && p.RentRoutes[_hover].Licensed) any = true;
            // The holder list follows only when an active player holds the route.
            if (!any) return;
            y += 3;
            f.Draw(s, x0, y, S("Rout", 1016), TextAlign.Left); y += 11;
            foreach (var p in w.Players)
            {
                var rent = p.RentRoutes[_hover];
                // Once y passes 425 no further holders are listed.
                if (p.IsOut || !rent.Licensed || y > 425) continue; // box bottom
                // Other airlines' names need the Informer advisor, and the share column appears
                // only with that advisor, even on the player's own row.
                bool owner = p == P || InfoAdvisor;
                string who = owner ? p.Airline : S("Rout", 997);
                Row($"{rent.Rank}. {who}", owner && InfoAdvisor ? $"{rent.RouteShare}%" : "");
            }
        }
    }
}
