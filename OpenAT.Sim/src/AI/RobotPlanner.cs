using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;

namespace OpenAT.Sim.AI
{
    /// <summary>Computer managers' action selection: a priority chain of timed visits first, then random draws from the default pick list filtered by the level's features, bounded by the tuning's MaxPlannerRolls.</summary>
    public static class RobotPlanner
    {
        /// <summary>
        /// One game hour in clock time units; the timers below compare against multiples of it,
        /// such as 180000 for three hours.
        /// </summary>
        private const int Hour = 60000;

        /// <summary>Chooses the next action and writes it to queue[1] of the player's state, with follow-up visits in queue[2]; does nothing while queue[0] or queue[1] still hold an action.</summary>
        public static void Plan(World w, Player p)
        {
            if (!p.IsComputer || p.IsOut) return;
            var st = p.Robot;
            // Queue[0] and Queue[1] must both be empty; a pending or current action blocks a new
            // plan, so calling Plan repeatedly is harmless.
            if (st.Queue[0] != RobotAction.None || st.Queue[1] != RobotAction.None) return;

            var c = new Ctx(w, p);

            RobotAction pick = PriorityChain(c);
            bool fromChain = pick != RobotAction.None;

            // The roll budget is shared by the repeat redraws and the late rejections; once it
            // runs out the planner falls back to Personnel so the loop always ends.
            int rolls = w.AI.Tuning.MaxPlannerRolls;
            while (true)
            {
                if (!fromChain) pick = RandomPick(c);
                // Only the first pass may use the chain's pick; a later pass after a rejection
                // draws at random.
                fromChain = false;
                if (--rolls < 0)
                {
                    pick = RobotAction.Personnel;
                    break;
                }

                bool restartOuter = false;
                // A pick that repeats the last action is redrawn from the reduced filter set until
                // it differs or the budget runs out.
                while (pick == st.LastAction && !restartOuter)
                {
                    if (--rolls < 0) break;
                    pick = ReducedPick(c, out restartOuter);
                }
                if (restartOuter) continue; // blocked chit-chat: start again with a full draw
                if (rolls < 0)
                {
                    pick = RobotAction.Personnel;
                    break;
                }
                if (!RejectedAfterwards(c, ref pick)) break;
            }

            var f = c.F;
            // Follow-up visits are only added from day 2 on, and only half the time, and never
            // over an existing Queue[2] entry.
            if (w.Clock.Date > 1 && st.Queue[2] == RobotAction.None && p.WalkRandom.Rand(2) == 0)
            {
                if (p.Index == 0 && f.Has(w, RobotFeature.Sabotage)
                    && pick is RobotAction.Kiosk or RobotAction.DutyFree or RobotAction.Bank)
                    st.Queue[2] = RobotAction.Sabotage;
                // Unlike the block above, this one has no feature test, so player 1 adds the bank
                // follow-up on every level.
                if (p.Index == 1 && pick is RobotAction.Kiosk or RobotAction.DutyFree or RobotAction.Sabotage)
                    st.Queue[2] = RobotAction.Bank;
            }
            if (f.Has(w, RobotFeature.MuchFreight)
                && (pick == RobotAction.LastMinute || pick == RobotAction.TravelAgency))
            {
                // Freight goes first: the original travel visit moves to Queue[2] so it still
                // happens after the cargo visit.
                st.Queue[2] = pick;
                pick = RobotAction.Cargo;
            }
            if (f.Has(w, RobotFeature.FreeFreight)
                && (pick == RobotAction.LastMinute || pick == RobotAction.Museum))
            {
                st.Queue[2] = pick;
                pick = RobotAction.Cargo;
            }
            st.Queue[1] = pick;
        }

        /// <summary>
        /// The subtraction wraps as unsigned, so a timestamp later than the current time gives a
        /// huge difference and counts as overdue.
        /// </summary>
        private static uint Diff(int a, int b) => (uint)(a - b);

        private static RobotAction PriorityChain(Ctx c)
        {
            World w = c.W;
            Player p = c.P;
            var st = c.S;
            int time = w.Clock.Time, wd = w.Clock.Weekday, date = w.Clock.Date;

            // Only after 11:00; weekdays 5 and 6 are excluded.
            if (p.Money > 5000000 && p.Image > -100 && !st.SavingForRocket && time > Core.GameClock.At(11, 0)
                && wd != 5 && wd != 6 && !p.VisitedMuseumToday)
                return RobotAction.BuyUsedPlane;
            if (c.Has(RobotFeature.GoodPlanes) && date % Player.Count == p.Index && w.Clock.Hour == 9 && w.Clock.Minute <= 35)
                return RobotAction.Mechanic;
            if (st.WantsRoutes && p.Image < 150 && c.Roll(4) == 0)
                return RobotAction.Advertising;
            if (st.NeedsBiggerPlane > 0 && p.Money > 100000 && c.Roll(4) == 0 && !c.Has(RobotFeature.HoardMoney))
                return RobotAction.Museum;
            // Shares are only issued while at least 25000 remain unissued and the player is short
            // of cash, in debt, or on a level with EmitMuchShares.
            if (date + 1 >= p.Index && p.MaxShares - p.SharesIssued >= 25000
                && (p.Money < 3000000 || p.Credit > 1000000 || c.Has(RobotFeature.EmitMuchShares)))
                return RobotAction.EmitShares;
            if (Diff(time, st.TimePersonnel) > 3 * Hour)
                return RobotAction.Personnel;
            // Board lateness: without the option the unsigned difference is taken the other way round; the option times it from the last board visit.
            bool boardLate = w.AI.Options.FixLateBoardTimer ? Diff(time, st.TimeBoard) > Hour : Diff(st.TimeBoard, time) > Hour;
            if (Diff(time, st.TimeBoard) > 3 * Hour || (boardLate && time > Core.GameClock.At(16, 0) && c.Has(RobotFeature.LateBoard)))
                return RobotAction.Board;
            if (Diff(time, st.TimeAgents) > 90000 && !st.RouteMode)
            {
                // The last-minute visit is paired with a travel agency follow-up so both agents
                // get visited in one go.
                st.Queue[2] = RobotAction.TravelAgency;
                return RobotAction.LastMinute;
            }
            // Office visit: without the option the unsigned difference is taken the other way round; the option times it from the last office visit.
            bool officeLate = w.AI.Options.FixOfficeTimer ? Diff(time, st.TimeOffice) > 3 * Hour : Diff(st.TimeOffice, time) > 3 * Hour;
            if (officeLate && !c.R.OfficeDestroyed(w, p))
                return RobotAction.Office;
            return RobotAction.None;
        }

        private static RobotAction RandomPick(Ctx c)
        {
            World w = c.W;
            Player p = c.P;
            var st = c.S;
            int date = w.Clock.Date;
            int rolls = w.AI.Tuning.MaxPlannerRolls;
            // The post-decrement counts this first test against the budget too, so the loop gets
            // one draw fewer than MaxPlannerRolls.
            bool more = rolls-- > 0;
            while (more)
            {
                if (rolls-- < 0) return RobotAction.Personnel;
                RobotAction pick = c.Draw();
                if (pick == RobotAction.Nasa && !c.Has(RobotFeature.Nasa)) continue;
                if (RobotTuning.IsChitChat(pick))
                {
                    if (c.Has(RobotFeature.OftenMechanic))
                        pick = RobotAction.Mechanic; // chit-chat becomes mechanic service
                    else if (c.Has(RobotFeature.ExtremeSabotage))
                        pick = RobotAction.Sabotage; // ... sabotage
                    else if (c.Has(RobotFeature.NoChitChat))
                        continue; // ... blocks entirely
                }
                // These swaps happen after the chit-chat handling, so later filters still apply to
                // the swapped-in action.
                if (p.Index == 0 && date > 1 && c.Roll(4) == 0)
                    pick = RobotAction.Sabotage; // player 0 now and then swaps in sabotage
                if (p.Index == 1 && date > 1 && c.Roll(3) == 0)
                    pick = RobotAction.Bank; // player 1 now and then swaps in a bank visit
                if (pick == RobotAction.Museum && PlaneCapReached(c, false))
                    continue;
                if (pick == RobotAction.Broker && !c.Has(RobotFeature.Broker)) continue;
                if (pick == RobotAction.Petrol && !c.Has(RobotFeature.PetrolAir)) continue;
                if (pick == st.LastAction) continue;
                // Travel agents are skipped in route mode once routes have been flown, unless the time's low four bits are zero.
                bool rejected = (pick == RobotAction.Office && c.R.LaptopQuality(w, p) > 2)
                    || (IsPassengerAgency(pick) && st.RouteMode && p.HasFlownRoutes && (w.Clock.Time & 15) != 0)
                    || !PassesWorldFilters(c, pick);
                if (!rejected) return pick;
                more = rolls-- > 0;
            }
            return RobotAction.Personnel;
        }

        /// <summary>Redraws after a repeat of the last action; restartFull is set when a chit-chat draw is blocked by the NoChitChat feature.</summary>
        private static RobotAction ReducedPick(Ctx c, out bool restartFull)
        {
            // The out flag must be set on every path; only the NoChitChat branch sets it to true.
            restartFull = false;
            int rolls = c.W.AI.Tuning.MaxPlannerRolls;
            while (rolls-- > 0)
            {
                RobotAction pick = c.Draw();
                if (RobotTuning.IsChitChat(pick))
                {
                    if (c.Has(RobotFeature.OftenMechanic))
                        pick = RobotAction.Mechanic;
                    else if (c.Has(RobotFeature.NoChitChat))
                    {
                        // The chit-chat pick returned here is discarded by the caller, which
                        // starts over with a full draw.
                        restartFull = true;
                        return pick;
                    }
                }
                if (pick == RobotAction.Nasa && !c.Has(RobotFeature.Nasa)) continue;
                if (!PassesWorldFilters(c, pick)) continue;
                return pick;
            }
            return RobotAction.Personnel;
        }

        private static bool PassesWorldFilters(Ctx c, RobotAction a)
        {
            World w = c.W;
            if (IsPassengerAgency(a) && !c.Has(RobotFeature.TravelHolding)) return false;
            if (a == RobotAction.Cargo && !c.Has(RobotFeature.Freight)) return false;
            if (a == RobotAction.Advertising && !c.Has(RobotFeature.Advertising)) return false;
            // Room ids are checked against the world's rooms; the Telescope needs either of its
            // two rooms.
            if (a == RobotAction.Nasa && !RobotRooms.Exists(w, RoomIds.Nasa)) return false;
            if (a == RobotAction.Telescope && !RobotRooms.Exists(w, RoomIds.Rushmore) && !RobotRooms.Exists(w, RoomIds.Insel))
                return false;
            return true;
        }

        /// <summary>Late rejections after the random choice; may turn a bank visit into advertising and may stamp the office visit time.</summary>
        private static bool RejectedAfterwards(Ctx c, ref RobotAction a)
        {
            World w = c.W;
            Player p = c.P;
            var st = c.S;
            int date = w.Clock.Date;

            if (a == RobotAction.Designer && !c.Has(RobotFeature.Designer)) return true;
            if (a == RobotAction.Security && !c.Has(RobotFeature.SecurityOffice)) return true;
            // On even hours a bank visit turns into advertising; the later checks then test the
            // new action.
            if (c.Has(RobotFeature.MuchAdvertising) && a == RobotAction.Bank && (w.Clock.Hour & 1) == 0)
                a = RobotAction.Advertising;
            if (a == RobotAction.Petrol && date == 0) return true;
            if (a == RobotAction.Sabotage && date < 1 + p.Index) return true; // sabotage starts a day later per player index
            if (a == RobotAction.Petrol && date == 1 && p.Index != 2) return true; // on day 1 only player 2 goes for petrol
            if (a == RobotAction.Office && c.R.OfficeDestroyed(w, p)) return true;
            if (a == RobotAction.Office && w.Clock.Hour >= 10 && c.R.LaptopWorking(w, p) && c.Roll(100) < 60)
            {
                // Stamping the time counts a laptop-covered office visit as done, which resets the
                // office timer.
                st.TimeOffice = w.Clock.Time;
                return true;
            }
            if (a == st.LastAction) return true;
            if (!c.Has(RobotFeature.Sabotage))
                if (a == RobotAction.Petrol || a == RobotAction.Sabotage) return true;
            if (!c.Has(RobotFeature.RouteBox) && a == RobotAction.RouteBox) return true;
            return false;
        }

        private static bool IsPassengerAgency(RobotAction a) => a is RobotAction.LastMinute or RobotAction.TravelAgency;

        private static bool PlaneCapReached(Ctx c, bool includeHoard) => PlaneCapReached(c.W, c.P, includeHoard);

        /// <summary>Fleet-size cap check behind the museum request: 4-plane cap, 5-plane cap, 10-plane cap and (museum requests only) the hoarding cap of 3.</summary>
        internal static bool PlaneCapReached(World w, Player p, bool includeHoard)
        {
            var f = w.Rules.Get<IRobotFeatures>();
            int planes = p.Planes.Count;
            // The hoarding cap of 3 only applies when includeHoard is set; the random pick passes
            // false.
            if (includeHoard && f.Has(w, RobotFeature.HoardMoney) && planes >= 3) return true;
            if (f.Has(w, RobotFeature.Max4Planes) && planes >= 4) return true;
            if (f.Has(w, RobotFeature.Max5Planes) && planes >= 5) return true;
            if (f.Has(w, RobotFeature.Max10Planes) && planes >= 10) return true;
            return false;
        }

        private sealed class Ctx
        {
            public readonly World W;
            public readonly Player P;
            public readonly RobotState S;
            public readonly IRobotFeatures F;
            public readonly IRivalActions R;

            public Ctx(World w, Player p)
            {
                W = w;
                P = p;
                S = p.Robot;
                F = w.Rules.Get<IRobotFeatures>();
                R = w.Rules.Get<IRivalActions>();
            }

            public bool Has(RobotFeature f) => F.Has(W, f);
            public int Roll(int n) => P.WalkRandom.Rand(n);

            /// <summary>One draw from the tuning's default pick list.</summary>
            public RobotAction Draw()
            {
                var picks = W.AI.Tuning.DefaultPicks;
                return picks[P.WalkRandom.Rand(picks.Count)];
            }
        }
    }
}
