/*
 * A full-screen briefing with four player panels in a 2×2 grid and two buttons. "Hear" closes the
 * form and asks the room to start the briefing again; a right click does the same. "Leave" appears
 * and reacts only while CanSkipBriefing allows it, and it closes the form and ends the briefing
 * through GameFlow. Each panel reads the player, that player's daily statistics, the briefing log
 * and the world's mission rule. A player who is out with no recorded reason gets no figures.
 */
using OpenAT.Sim;
using OpenAT.Sim.Missions;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using UnityEngine;
using static OpenAT.View.UI.UiKit;

namespace OpenAT.View.Rooms.Aufsicht
{
    /// <summary>
    /// menuBriefing (assets/scripts/rooms/aufsicht.cnut:262) – the pre-game briefing: per player the airline,
    /// the mission rating and the image, load and condition figures, with a marker where there is news.
    /// The briefing can be heard again, and left once it may be skipped. A player who is out shows the
    /// "has been excluded" picture.
    /// </summary>
    public sealed class BriefingMenu : PopupMenu
    {
        private const string Lib = "gli/briefing.gli";

        public override int Type => MenuIds.Briefing;
        public override Vector2Int Size => new Vector2Int(640, 440);
        public override Vector2Int? FixedPos => new Vector2Int(0, 0);
        public override Texture Background => Assets.Texture(Lib, "MENU");

        private readonly AufsichtRoom _room;

        public BriefingMenu(AufsichtRoom room)
        {
            _room = room;
        }

        private World W => App.Session.World;
        /// <summary>
        /// Used both to hide the leave button in Draw and to disable its hotspot in Update.
        /// </summary>
        private bool CanLeave => AufsichtRoom.CanSkipBriefing(W);

        private static bool In(Vector2Int l, int x1, int y1, int x2, int y2)
        {
            return l.x >= x1 && l.x <= x2 && l.y >= y1 && l.y <= y2;
        }

        public override void Update(InputState input, Vector2Int l)
        {
            bool hear = Hot(l, 136, 385, 312, 418, 0, CursorLook.Hot);
            // Short-circuiting means the leave hotspot is not even registered while leaving is not
            // allowed.
            bool leave = CanLeave && Hot(l, 325, 385, 500, 418, 0, CursorLook.Hot);
            if (!input.LeftDown)
                return;
            if (hear)
            {
                Hear();
            }
            else if (leave)
            {
                // The form closes before the briefing is ended.
                Close();
                GameFlow.EndBriefing(App);
            }
        }

        public override void OnRightClick() => Hear();
        private void Hear()
        {
            Close();
            _room.StartBriefing(true);
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            World world = W;
            BriefingLog log = BriefingLog.Of(world);
            BitmapFont titleFont = Kit.BigGrey;
            IMissionRule rule = world.Rules.Get<IMissionRule>();
            // A difficulty of -1 is treated as 1, both for the mission text and for the rating
            // format.
            int diff = world.Difficulty == -1 ? 1 : world.Difficulty;
            for (int i = 0; i < 4; i++)
            {
                Player p = world.Players[i];
                // i&1 picks the column and i/2 the row, so player 3 sits at x+335, y+236.
                int px = x + 61 + 274 * (i & 1), py = y + 83 + 153 * (i / 2);
                // Players who are out use pictures 4..7 instead of 0..3.
                s.Draw(Assets.Texture(Lib, "PLAYER" + (p.IsOut ? i + 4 : i)), px, py + 3);
                Kit.BigGrey.Draw(s, px + 51, py + 5, p.Airline ?? "", TextAlign.Left);
                // a player who is out without a recorded reason gets no figures
                bool excluded = p.IsOut && log.OutReasonOf(i) == null;
                if (!excluded)
                {
                    var st = p.Statistics;
                    titleFont.Draw(s, px + 51, py + 33, Std("Misc", 1300 + diff), TextAlign.Left);
                    // The rating is shown only for players still in, and only when the world has a
                    // mission rule.
                    if (!p.IsOut && rule != null)
                    {
                        titleFont.Draw(s, px + 240, py + 33, RatingText(world, rule, p, diff), TextAlign.Right);
                    }
                    long sales = st.Today(17), income = st.Today(13);
                    // Percentage of the two daily statistics: 80 against 200 gives 40, and 0 in
                    // the divisor gives 0.
                    long load = sales > 0 ? income * 100 / sales : 0;
                    AirlineReviewed rev = log.ReviewOf(i);
                    // A review logged for this player takes precedence; otherwise the fleet's
                    // average is computed live.
                    long condition = rev != null ? rev.AverageCondition : AverageCondition(world, p);
                    // Image is divided by 10 and held within -100..100 before it is shown as a
                    // percentage.
                    Row(s, titleFont, px, py + 66, 6010, Mathf.Clamp(p.Image / 10, -100, 100));
                    Row(s, titleFont, px, py + 84, 6011, load);
                    Row(s, titleFont, px, py + 102, 6012, condition);
                }
                if (log.HasNewsFor(i))
                {
                    s.Draw(Assets.Texture(Lib, "AUSRUF"), px + 8, py + 105);
                }
            }
            s.Draw(Assets.Texture(Lib, In(l, 136, 385, 312, 418) ? "BRIFO02" : "BRIFO01"), x + 136, y + 385);
            if (CanLeave)
            {
                s.Draw(Assets.Texture(Lib, In(l, 325, 385, 500, 418) ? "BRIAB02" : "BRIAB01"), x + 325, y + 385);
            }
        }

        private void Row(Screen2D s, BitmapFont f, int px, int y, int text, long value)
        {
            f.Draw(s, px + 51, y, Std("Misc", text), TextAlign.Left);
            f.Draw(s, px + 240, y, Unit(UnitPercent, value), TextAlign.Right);
        }

        private static string RatingText(World w, IMissionRule rule, Player p, int diff)
        {
            long r = rule.Rating(w, p, false);
            switch (diff)
            {
                case 2: return Unit(UnitColonMoney, r);
                case 4: return Unit(UnitPercent, r);
                // This case shows the rule's rating with both flag values, false then true, side
                // by side.
                case 47: return Thousands(r) + "/" + Thousands(rule.Rating(w, p, true));
                // Values of 10,000,000 and up are shown in millions with integer division:
                // 25,300,000 becomes 25 plus the million unit.
                default: return r >= 10000000
                        ? Thousands(r / 1000000) + UnitFormat(UnitMio)
                        : Thousands(r);
            }
        }

        private static long AverageCondition(World w, Player p)
        {
            var fleet = w.OperationsBridge.Planes(w, p);
            // An empty fleet gives 0 rather than dividing by zero.
            if (fleet.Count == 0)
                return 0;
            long sum = 0;
            foreach (var pl in fleet)
            {
                sum += pl.Condition;
            }
            // Integer mean, rounded down for positive sums.
            return sum / fleet.Count;
        }
    }
}
