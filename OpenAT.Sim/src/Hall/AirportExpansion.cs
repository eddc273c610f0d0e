/*
 * Decides whether an airport expansion can be ordered, takes the order and builds it at the next
 * day change. Decide checks its conditions in a fixed priority and returns one of six text ids.
 * RequestAirportExpansionCommand accepts an order only when Decide returns OfferText; it then sets
 * World.ExpandAirportPending and debits the price at once. AirportExpansionSystem calls Build on
 * each new day; Build consumes that flag, raises the hall levels, stores the date that the
 * too-soon check reads, and publishes AirportExpanded. HallAnnouncements picks a hall announcement
 * from the game clock.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;

namespace OpenAT.Sim.Hall
{
    public static class AirportExpansion
    {
        public const long Price = 1000000;
        public const int CheckInSegment = 1;
        public const int SuitcaseSegment = 7;
        public const int WaitZoneSegment = 8;
        public const int FreeGatesText = 4110, MaximumText = 4111, OrderedText = 4112,
            OfferText = 4113, TooEarlyText = 4114, TooSoonText = 4115;

        /// <summary>
        /// Gives level 1 when the world has no hall.
        /// </summary>
        public static int CheckInLevel(World w) => w.Hall?.Layout.Levels[CheckInSegment] ?? 1;
        public static bool FreeGates(World w)
        {
            // The gate count comes from the IAirportGateCount rule when one is registered,
            // otherwise 4.
            int gates = w.Rules.Has<IAirportGateCount>() ? w.Rules.Get<IAirportGateCount>().GateCount(w)
                        : 4;
            for (int g = 0; g < gates; g++)
            {
                bool used = false;
                // A gate counts as taken only if a player who is still in the game holds it;
                // players who are out free their gates here.
                foreach (Player p in w.Players) if (!p.IsOut && p.Gates.HasGate(g)) used = true;
                // Returns at the first gate that nobody holds, so one free gate is enough.
                if (!used) return true;
            }
            return false;
        }

        public static int Decide(World w)
        {
            // Free gates take priority over every other answer, including an order that is already
            // pending.
            if (FreeGates(w)) return FreeGatesText;
            int level = CheckInLevel(w);
            // Level 5 is the hard cap. Difficulties up to 3 cap at level 2, except -1. For
            // example, difficulty 3 at level 2 gives MaximumText, while difficulty -1 at level 2
            // goes on to the date checks.
            if (level >= 5 || (level >= 2 && w.Difficulty <= 3 && w.Difficulty != -1))
                return MaximumText;
            if (w.Clock.Date < 8) return TooEarlyText;
            // Needs three days since the last build: a build on day 10 refuses on day 12 and
            // offers on day 13.
            if (w.Clock.Date - w.LastAirportExpansion < 3) return TooSoonText;
            // Checked after the date rules, so a second order before the next day change fails
            // validation because Decide no longer returns OfferText.
            if (w.ExpandAirportPending) return OrderedText;
            return OfferText;
        }

        public static void Build(World w)
        {
            if (!w.ExpandAirportPending) return;
            // The flag is cleared before the hall check, so a pending order is used up even when
            // there is no hall.
            w.ExpandAirportPending = false;
            HallState hall = w.Hall;
            if (hall == null) return;
            // Works on a copy so the current layout's array is left untouched until ResetLayout
            // installs the new layout.
            int[] levels = (int[])hall.Layout.Levels.Clone();
            levels[CheckInSegment]++;
            levels[WaitZoneSegment]++;
            // The suitcase segment copies the wait-zone level after its increment. A wait zone at
            // 2 becomes 3 and the suitcase segment becomes 3, whatever it was before.
            levels[SuitcaseSegment] = levels[WaitZoneSegment];
            // This date is what Decide's three-day check measures from.
            w.LastAirportExpansion = w.Clock.Date;
            hall.ResetLayout(new HallLayout(hall.Data, hall.Layout.Difficulty, levels));
            // The event carries the new check-in level.
            w.Events.Publish(new AirportExpanded(levels[CheckInSegment]));
        }
    }

    /// <summary>Validates and debits when the order is accepted.</summary>
    public sealed class RequestAirportExpansionCommand : ICommand<World>
    {
        public readonly int Player;
        public RequestAirportExpansionCommand(int player) { Player = player; }
        public CommandResult Validate(World w)
        {
            // Rejects indices outside the player range and players who are out.
            if (Player < 0 || Player >= OpenAT.Sim.Player.Count || w.Players[Player].IsOut) return CommandResult.Fail("bad-player");
            if (w.Hall == null) return CommandResult.Fail("hall.none");
            // Reuses every rule of Decide; any answer other than OfferText refuses.
            if (AirportExpansion.Decide(w) != AirportExpansion.OfferText) return CommandResult.Fail("expansion.refused");
            return CommandResult.Success;
        }
        public void Apply(World w)
        {
            w.ExpandAirportPending = true;
            // Money is booked when the order is taken, while the build waits for the next
            // OnNewDay.
            w.Players[Player].Book(-AirportExpansion.Price, BookingKind.BuildingConstruction);
        }
    }

    public sealed class AirportExpanded : ISimEvent
    {
        public readonly int CheckInLevel;
        public AirportExpanded(int level) { CheckInLevel = level; }
    }

    public sealed class AirportExpansionSystem : SimSystem
    {
        public const string SystemName = "hall.expansion";
        public override string Name => SystemName;
        public override int Order => 1600;
        /// <summary>
        /// Each new day runs Build, which does nothing unless an order is pending.
        /// </summary>
        public override void OnNewDay(World w) => AirportExpansion.Build(w);
    }

    public static class HallAnnouncements
    {
        public const string Vehicle = "Fahrzeug";
        public const string Zone = "ZoneOK";
        public const string Notice = "Hinweis";
        /// <summary>
        /// True at minute 30 of even hours inside the day window: 10:30 is due, 11:30 is not.
        /// </summary>
        public static bool NoticeDue(GameClock c) => c.Time >= GameClock.DayStart && c.Time <= GameClock.DayEnd
            && c.Minute == 30 && (c.Hour & 1) == 0;
        public static string NoticeSample(GameClock c)
        {
            // The seed comes only from the clock, so the same date, start time and hour always
            // give the same announcement.
            var rng = new TeakRand((int)(c.Date + c.StartTime + c.Hour));
            if (rng.Rand(10) == 0) return Vehicle;
            // Alternates every two hours: at hour 10, 10/2 is odd and gives Notice; at hour 12,
            // 12/2 is even and gives Zone.
            return (c.Hour / 2 & 1) != 0 ? Notice : Zone;
        }
    }
}
