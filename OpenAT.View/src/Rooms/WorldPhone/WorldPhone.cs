/*
 * Drives the world phone opened from the phone book: a dialog script for calling a foreign city, a
 * popup of that city's passenger and freight offers, a paged list of branch cities, and a list of
 * rival airlines to call. PhoneBookLists.Open picks the branch or player list from a room number.
 * Picking a branch stores its city and owner in the static WorldRoom fields and starts a World
 * call, whose dialog greets first or, for a city already called, goes straight to the offers menu.
 * Leaving a repeat call or hanging up reopens the branch list, while CallCompetitor runs a chain
 * of checks before pushing a rival call screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenAT.Sim;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Data;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.WorldPhone {

    /// Register list 19 of FILOFAX.GLI: "Welt" - the world phone
    [DialogScript(Talkers.World)]
    public sealed class WorldDialog : DialogTree {
        /// <summary>
        /// A negative index means no usable city, so every caller checks c &gt;= 0 before indexing
        /// city data.
        /// </summary>
        private static int CityOf (DialogSession d) { return WorldRoom.CityIndex(d.World); }
        private static string CityName (DialogSession d) { int c = CityOf(d); return c >= 0 ? d.World.Data.Cities.All[c].Name : ""; }
        /// <summary>
        /// True only when CalledCities exists and holds true at an in-range index; a null array or
        /// bad index counts as a first call.
        /// </summary>
        private static bool Called (DialogSession d) { int c = CityOf(d); var cal = d.Player?.CalledCities; return cal != null && c >= 0 && c < cal.Length && cal[c]; }
        private static string OwnerAirline (DialogSession d) {
            int o = WorldRoom.Owner;
            // Falls back to the local player's airline when WorldRoom.Owner is negative or past
            // the player array.
            return o >= 0 && o < d.World.Players.Length ? d.World.Players[o].Airline : d.Player.Airline;
        }

        /// <summary>
        /// On a first call the menu re-enters dialog node 5000 when left and gets no Closed hook;
        /// on a repeat call it has no re-entry (-1) and its Closed hook reopens the branch list
        /// instead.
        /// </summary>
        private static void OpenOrders (DialogSession d) {
            World world = d.World; Player me = d.Player;
            int city = CityOf(d); bool first = !Called(d);
            // The offer board visit runs only for a valid city; with a negative city the menu
            // still opens but ValidCity is false and no offers show.
            if (city >= 0) world.Execute(new VisitOfferBoardCommand(me.Index, OfferBoard.Foreign, city, 0));
            var menu = new ForeignOrdersMenu(city) { FirstCall = first };
            var app = d.Stage.App;
            if (!first) menu.Closed = () => PhoneBookLists.ReopenBranchList(app);
            d.OpenMenu(menu, first ? 5000 : -1, new Vector2Int(480, 220), 0.1f);
        }

        public WorldDialog () : base("Welt") {
            Open(d => {
                // A city already called skips the greeting and opens the offers at once.
                if (Called(d)) { OpenOrders(d); return; }
                int city = CityOf(d);
                City c = city >= 0 ? d.World.Data.Cities.All[city] : null;
                if (c != null && !string.IsNullOrEmpty(c.Wave) && d.Assets.DialogText.Get("Welt", 1000) != null) d.Say(1000, OwnerAirline(d), CityName(d));
                else d.PlayerSays(2000, d.Player.Airline, CityName(d));
            });
            On(1000, d => d.PlayerSays(2000, d.Player.Airline, CityName(d)));
            On(2000, d => d.Choices(3000, 3002, ChoiceArgs.Same, CityName(d)));
            // Picks one of four replies 4000..4003 from date plus city index modulo 4; with date
            // 10 and city 3, 13 % 4 = 1 gives 4001. Math.Max maps a negative city to 0.
            On(3000, d => d.Say(4000 + ((d.World.Clock.Date + Math.Max(0, CityOf(d))) % 4)));
            // After a reply the choices start at 3001 instead of 3000, so the small-talk choice is
            // offered only once per call.
            On(4000, 4003, (d, id) => d.Choices(3001, 3002, ChoiceArgs.Same, CityName(d)));
            // Node 5000 is where the offers menu returns after a first call, offering the same two
            // choices.
            On(5000, d => d.Choices(3001, 3002, ChoiceArgs.Same, CityName(d)));
            On(3001, d => OpenOrders(d));
            // App is read before End, and the branch list is reopened only after the dialog has
            // ended.
            On(3002, d => { var app = d.Stage.App; d.End(); PhoneBookLists.ReopenBranchList(app); });
        }
    }

    /// FILOFAXOrders.C + FILOFAXOrders.H: foreign city offers in the phone book.
    public sealed class ForeignOrdersMenu : PopupMenu {
        private const string Lib = "gli/listauft.gli";
        private readonly int _city;
        public bool FirstCall;
        private int _hover = -1;

        public ForeignOrdersMenu (int city) { _city = city; }

        public override int Type { get { return 20; } }
        public override Vector2Int Size { get { return new Vector2Int(388, 240); } }
        public override Vector2Int? FixedPos { get { return new Vector2Int(126, 100); } }
        public override Texture Background { get { return Assets.Texture(Lib, "BLOCK"); } }

        private World W { get { return App.Session.World; } }
        private Player P { get { return App.Session.Local; } }
        private bool ValidCity { get { return _city >= 0 && _city < W.ForeignContracts.Length; } }
        /// <summary>
        /// Pass gives null for an invalid city or an empty slot; Cargo treats a freight offer with
        /// zero or negative premium as empty.
        /// </summary>
        private Contract Pass (int r) { return ValidCity && !W.ForeignContracts[_city].IsEmpty(r) ? W.ForeignContracts[_city].Offers[r] : null; }
        private FreightContract Cargo (int r) { var f = ValidCity ? W.ForeignFreight[_city].Offers[r] : null; return f != null && f.Premium > 0 ? f : null; }

        public override void Update (InputState input, Vector2Int l) {
            _hover = -1;
            // Rows are 13 px tall from y 33 in the column x 212..384: rows 0-5 are passenger
            // offers, rows 7-12 freight slots r-7, row 14 the back entry, rows 6 and 13 gaps. For
            // y 140, (140-33)/13 = 8 selects freight slot 1.
            if (l.x >= 212 && l.x <= 384 && l.y >= 33) {
                int r = (l.y - 33) / 13;
                if ((r <= 5 && Pass(r) != null) || (r >= 7 && r <= 12 && Cargo(r - 7) != null) || r == 14) { _hover = r; App.Ui.Cursor = CursorLook.Hot; }
            }
            if (!input.LeftDown || _hover < 0) return;
            if (_hover == 14) { Back(); return; }
            if (_hover <= 5) {
                // Passenger offers here ignore opening hours; the paper sound plays only when the
                // command succeeds, and a failure stays silent.
                if (W.Execute(new AcceptContractCommand(P.Index, OfferBoard.Foreign, _hover, _city) { IgnoreOpeningHours = true }).Ok) App.Audio.Play("SOUND/paper.raw", 1);
            } else if (W.Execute(new AcceptFreightCommand(P.Index, OfferBoard.Freight, _hover - 7, _city)).Ok) {
                App.Audio.Play("SOUND/paper.raw", 1);
            }
        }

        /// <summary>
        /// ReEntry 5000 returns a first-time caller to the dialog's choice node; -1 ends without
        /// re-entry, and on a repeat call OpenOrders' Closed hook reopens the branch list.
        /// </summary>
        private void Back () { ReEntry = FirstCall ? 5000 : -1; Close(); }
        public override void OnRightClick () { Back(); }

        private string Route (int from, int to) { return (W.City(from)?.Name ?? "?") + " - " + (W.City(to)?.Name ?? "?"); }

        /// <summary>
        /// Returns the text unchanged when it fits w, otherwise cuts one character at a time until
        /// it plus "..." fits or one character is left, so the result can still be wider than w.
        /// </summary>
        private static string Fit (BitmapFont f, string t, int w) { if (f.Measure(t) <= w) return t; while (t.Length > 1 && f.Measure(t + "...") > w) t = t.Substring(0, t.Length - 1); return t + "..."; }

        public override void Draw (Screen2D s, int x, int y, Vector2Int l) {
            s.Draw(Background, x, y);
            var f = Kit.SmallBlack;
            // The city name is drawn only when the index is also inside the city table.
            if (ValidCity && _city < W.Data.Cities.Count) f.Draw(s, x + 214, y + 12, W.Data.Cities.All[_city].Name);
            if (_hover >= 0) HoverBand(s, new RectInt(x + 212, y + 33 + 13 * _hover, 172, 15));
            // Passenger slot r draws at row r and freight slot r at row r+7, the same rows Update
            // hit-tests.
            for (int r = 0; r < 6; r++) {
                Contract p = Pass(r);
                if (p != null) f.Draw(s, x + 214, y + 38 + 13 * r, Fit(f, Route(p.From, p.To), 170));
                FreightContract c = Cargo(r);
                if (c != null) f.Draw(s, x + 214, y + 38 + 13 * (r + 7), Fit(f, Route(c.From, c.To), 170));
            }
            // 182 is 13 times 14, so the back label sits on row 14, raised 4 px.
            f.Draw(s, x + 214, y + 38 + 182 - 4, Std("Misc", 1100));
            if (_hover >= 0 && _hover != 14) DrawTip(s, x, y);
        }

        /// <summary>
        /// Draws the detail panel for the hovered offer: labels at x+10, values right-aligned at
        /// x+200, each Row moving down 12 px.
        /// </summary>
        private void DrawTip (Screen2D s, int x, int y) {
            var f = Kit.SmallBlack;
            int lx = x + 10, rx = x + 200, ty = y + 6;
            void Row (string label, string value) { f.Draw(s, lx, ty, label); f.Draw(s, rx, ty, value, TextAlign.Right); ty += 12; }
            bool cargo = _hover >= 7;
            int from, to, date, last; long premium, penalty; string value;
            if (cargo) {
                FreightContract c = Cargo(_hover - 7);
                if (c == null) return;
                from = c.From; to = c.To; date = c.Date; last = c.LastDate; premium = c.Premium; penalty = c.Penalty;
                // The label and amount are joined with '|' so both offer kinds share one Row call
                // after the split below.
                value = Std("Auft", 1008) + "|" + UiKit.Unit(UiKit.UnitT, c.Tons);
            } else {
                Contract c = Pass(_hover);
                if (c == null) return;
                from = c.From; to = c.To; date = c.Date; last = c.LastDate; premium = c.Premium; penalty = c.Penalty;
                value = Std("Auft", 1000) + "|" + c.Persons;
            }
            f.Draw(s, lx, ty, Std("Auft", cargo ? 902 : 900)); ty += 22;
            f.Draw(s, lx, ty, Fit(f, W.City(from)?.Name ?? "", 190)); ty += 11;
            f.Draw(s, lx, ty, Fit(f, "- " + W.City(to)?.Name, 190)); ty += 16;
            string[] parts = value.Split('|'); Row(parts[0], parts[1]);
            int today = W.Clock.Date;
            // Dates are shown relative to today: one day as "+n", a window as "+a..b" with the
            // start clamped to 0. Today 10, date 8, last 14 gives "+0..4"; date and last both 12
            // give "+2".
            Row(Std("Auft", 1003), date == last ? "+" + (last - today) : "+" + Math.Max(0, date - today) + ".." + (last - today));
            Row(Std("Auft", 1001), UiKit.Money(premium));
            Row(Std("Auft", 1002), UiKit.Money(penalty));
            // The raw distance is divided by 1000 before being formatted with the km unit.
            Row(Std("Auft", 1007), UiKit.Unit(UiKit.UnitKm, W.Distance(from, to) / 1000));
        }
    }

    /// FILOFAXBranch.C: branch offices the player has according to the book
    public sealed class BranchListMenu : PopupMenu {
        private const string Lib = "gli/telefons.gli";
        private const int PerPage = 15;
        private int _page;
        /// <summary>
        /// Each row is (city index, owner player index), rebuilt on every OnOpen.
        /// </summary>
        private readonly List<(int, int)> _rows = new List<(int, int)>();

        public override int Type { get { return 18; } }
        public override Vector2Int Size { get { return new Vector2Int(204, 210); } }
        public override Vector2Int? FixedPos { get { return new Vector2Int(218, 115); } }
        public override Texture Background { get { return Assets.Texture(Lib, "BLOCK"); } }

        public override void OnOpen () {
            _rows.Clear();
            World w = App.Session?.World; Player me = App.Session?.Local;
            if (w == null) return;
            // The home city is skipped; the local player's own branch wins, else the first active
            // cooperating rival with a branch there is listed, so each city appears at most once.
            for (int c = 0; c < w.Data.Cities.Count; c++)
                if (w.CityIdAt(c) != w.HomeCity) {
                    if (me.BranchAt(c).Rank != 0) { _rows.Add((c, me.Index)); continue; }
                    for (int i = 0; i < w.Players.Length; i++)
                        if (i != me.Index && !w.Players[i].IsOut && me.Cooperates[i] && w.Players[i].BranchAt(c).Rank != 0) { _rows.Add((c, i)); break; }
                }
        }

        private string Text (int i) {
            World w = App.Session.World; var (city, owner) = _rows[i];
            string name = w.Data.Cities.All[city].Name;
            // Rows owned by a rival carry that rival's abbreviation in brackets.
            return owner == App.Session.Local.Index ? name : name + " (" + w.Players[owner].Abbreviation + ")";
        }

        public override void Update (InputState input, Vector2Int l) {
            bool back = Hot(l, 12, 187, 36, 208, 0, CursorLook.Left);
            // The next-page arrow works only when a later page exists: with 20 rows, page 0 gives
            // 15 < 20 and page 1 gives 30, which is not below 20.
            bool more = (_page + 1) * PerPage < _rows.Count && Hot(l, 190, 196, 203, 209, 0, CursorLook.Right);
            int hover = -1;
            if (!back && !more && l.x >= 32 && l.x <= 204 && l.y >= 4) {
                // The row on the page plus the page offset gives the list index; rows past the
                // page or the list are ignored.
                int row = (l.y - 4) / 13, i = _page * PerPage + row;
                if (row < PerPage && i < _rows.Count) { hover = i; App.Ui.Cursor = CursorLook.Hot; }
            }
            if (!input.LeftDown) return;
            // The back arrow steps back one page, and on the first page returns to FilofaxMenu(2).
            if (back) { Paper(); if (_page > 0) _page--; else Host.Open(new FilofaxMenu(2)); }
            else if (more) { _page++; Paper(); }
            else if (hover >= 0) { var (city, owner) = _rows[hover]; Close(); PhoneBookLists.PlaceBranchCall(App, owner, city); }
        }

        public override void OnRightClick () { Paper(); Host.Open(new FilofaxMenu(2)); }

        public override void Draw (Screen2D s, int x, int y, Vector2Int l) {
            s.Draw(Background, x, y);
            var f = Kit.SmallBlack;
            s.PushClip(new RectInt(x, y, Size.x, Size.y));
            for (int row = 0; row < PerPage; row++) {
                int i = _page * PerPage + row;
                if (i >= _rows.Count) break;
                // The band is drawn while the pointer is over a row and above the bottom 23 px
                // that hold the arrows.
                if (l.x >= 32 && l.y >= 4 + 13 * row && l.y < 17 + 13 * row && l.y < Size.y - 23) HoverBand(s, new RectInt(x + 32, y + 4 + 13 * row, 172, PerPage));
                f.Draw(s, x + 34, y + 7 + 13 * row, Text(i));
            }
            s.PopClip();
            s.Draw(Assets.Texture(Lib, "LEFT"), x + 12, y + 187);
            if ((_page + 1) * PerPage < _rows.Count) s.Draw(Assets.Texture(Lib, "RIGHT"), x + 190, y + 196);
        }
    }

    /// FILOFAXPlayer.C: call a competitor directly.
    public sealed class PlayerListMenu : PopupMenu {
        private const string Lib = "gli/telefons.gli";

        public override int Type { get { return 19; } }
        public override Vector2Int Size { get { return new Vector2Int(204, 210); } }
        public override Vector2Int? FixedPos { get { return new Vector2Int(218, 115); } }
        public override Texture Background { get { return Assets.Texture(Lib, "BLOCK"); } }

        /// <summary>
        /// Rows 1-3 are landline slots and rows 6-8 mobile slots for the same rivals; slot n is the
        /// n-th player other than the local one in array order. With local player 1 of 4, slots
        /// 0,1,2 map to players 0,2,3. Every other row gives -1.
        /// </summary>
        private int PlayerOf (int row, out bool mobile) {
            mobile = row >= 6;
            int slot = row >= 1 && row <= 3 ? row - 1 : row >= 6 && row <= 8 ? row - 6 : -1;
            if (slot < 0) return -1;
            int me = App.Session.World.LocalPlayer; int c = 0;
            for (int i = 0; i < App.Session.World.Players.Length; i++) if (i != me && c++ == slot) return i;
            return -1;
        }

        private bool Callable (int row) {
            int p = PlayerOf(row, out bool mobile);
            if (p < 0) return false;
            Player rival = App.Session.World.Players[p];
            // A rival who is out can't be called; mobile rows also need the rival to hold the
            // phone item.
            return !rival.IsOut && (!mobile || rival.HasItem(OpenAT.Sim.Items.ItemId.Phone));
        }

        public override void Update (InputState input, Vector2Int l) {
            bool back = Hot(l, 12, 187, 36, 208, 0, CursorLook.Left);
            // The row is computed without an upper bound; Callable rejects any row outside the
            // slot ranges.
            int hover = l.x >= 32 && l.x <= 204 && l.y >= 4 ? (l.y - 4) / 13 : -1;
            bool ok = !back && hover >= 0 && Callable(hover);
            if (ok) App.Ui.Cursor = CursorLook.Hot;
            if (!input.LeftDown) return;
            if (back) { Paper(); Host.Open(new FilofaxMenu(2)); }
            else if (ok) { Close(); CallCompetitor(App, PlayerOf(hover, out bool mobile), mobile); }
        }

        public override void OnRightClick () { Paper(); Host.Open(new FilofaxMenu(2)); }

        /// Gate rules of RoomPhone::CallPlayerConfirmed: own line busy wins over everything;
        /// landline needs the rival on line or desk; bored rivals do not pick up
        public static void CallCompetitor (GameApp app, int partner, bool mobile) {
            World w = app.Session?.World;
            if (w == null || partner < 0 || partner == w.LocalPlayer) return;
            Player p = w.Players[partner];
            var hp = w.Hall?.Players[partner];
            // The local line being busy is checked first, before anything about the rival.
            if (w.Local.PhonesDown || app.Rooms.Phone != null) { app.Audio.Play("SOUND/busy.raw", 1); return; }
            // A rival without hall data counts as being at the desk.
            bool desk = hp == null || hp.Room == RoomIds.OfficeOf(partner);
            // A landline call needs the rival at the desk, and a stuck rival never answers, even
            // on the mobile.
            if ((!mobile && !desk) || (hp != null && hp.IsStuck > 0)) { app.Audio.Play("SOUND/noanswer.raw", 1); return; }
            if (Rivals.RivalCallScreen.IsOpen(app)) { app.Audio.Play("SOUND/busy.raw", 1); return; }
            if (p.BoredOfPlayer) { app.Audio.Play("SOUND/noanswer.raw", 1); return; }
            // One of two dial sounds is chosen with equal chance.
            app.Audio.Play(UnityEngine.Random.value < 0.5f ? "SOUND/dial1.raw" : "SOUND/dial2.raw", 1);
            w.Local.Book(-1, 3200);
            app.Screens.Push(new Rivals.RivalCallScreen(partner, false) { TopicPending = false });
        }

        public override void Draw (Screen2D s, int x, int y, Vector2Int l) {
            s.Draw(Background, x, y);
            World w = App.Session.World;
            var f = Kit.SmallBlack;
            f.Draw(s, x + 34, y + 7, Std("Misc", 1130));
            f.Draw(s, x + 34, y + 7 + 65, Std("Misc", 1131));
            // Rows 4 and 5 get no name since PlayerOf gives -1; the mobile heading drawn at y+72
            // sits on row 5.
            for (int row = 1; row <= 8; row++) {
                int p = PlayerOf(row, out _);
                if (p < 0) continue;
                bool ok = Callable(row);
                if (ok && l.x >= 32 && l.y >= 4 + 13 * row && l.y < 17 + 13 * row) HoverBand(s, new RectInt(x + 32, y + 4 + 13 * row, 172, 15));
                (ok ? f : Kit.SmallGrey).Draw(s, x + 40, y + 7 + 13 * row, w.Players[p].Airline ?? "");
            }
            s.Draw(Assets.Texture(Lib, "LEFT"), x + 12, y + 187);
        }
    }

    /// FILOFAXRooms.C: which filofax book is the source, decides which list to open
    public static class PhoneBookLists {
        public static bool Open (GameApp app, MenuHost host, int room) {
            // Room 254 opens the player list and 117 the branch list; any other room or a null
            // host returns false with no sound.
            PopupMenu m = room == 254 ? new PlayerListMenu() : room == 117 ? new BranchListMenu() : null;
            if (m == null || host == null) return false;
            app.Audio.Play("SOUND/paper.raw", 1);
            host.Open(m);
            return true;
        }

        public static bool PlaceBranchCall (GameApp app, int owner, int city) {
            // These static fields are what WorldDialog reads through CityIndex and OwnerAirline,
            // so they are set before the call starts.
            WorldRoom.City = city; WorldRoom.Owner = owner;
            return app.Rooms.PhoneCall(Talkers.World, city);
        }

        /// Reopen the interrupted branch list in the caller
        public static void ReopenBranchList (GameApp app) {
            // Uses the current room, else the last status-bar screen; nothing opens when a menu is
            // already showing.
            var host = app.Rooms.Current ?? app.Screens.All.OfType<IStatusBarHost>().LastOrDefault();
            if (host?.Menus == null || host.Menus.IsOpen) return;
            host.Menus.Open(new BranchListMenu());
        }
    }
}
