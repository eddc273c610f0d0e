/*
 * Takes prank orders against rival players in three families, then schedules, executes, reports
 * and fines them. CheckOrder returns 0 or a refusal code. Commit then stores the mode, victim and
 * target in the ordering player's SabotageState and books the price. RobotOrder and
 * ForeignSabotage fill the same state, the latter with a foreign flag: foreign pranks add no hints
 * and are recorded with perpetrator -2. Plane pranks are fired by HourlyPlanePranks once the
 * target plane has been seen on the ground. Person and special pranks run once per date in
 * ExecuteMorningPranks, which empties the act list first. Each executed prank appends a
 * SabotageAct that MorningReport turns into report lines and fines. Hints pile up on the
 * perpetrator and fall by up to 3 each night.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;
using OpenAT.Sim.Stats;

namespace OpenAT.Sim.Items
{
    public static class SabotageEngine
    {
        public const int BadVictim = -1, NotOffered = -2, BadTarget = -3;

        public static int OfferedOptions(World w, Player s, PrankFamily f)
        {
            // The number of offered modes is the family cap limited by trust: trust 2 with a cap
            // of 4 offers modes 1 and 2.
            int n = System.Math.Min(SabotageTables.Cap(f), s.Sabotage.Trust);
            // With route theft reachable and trust of at least 5, the special family offers six
            // modes, which unlocks mode 6 (route theft).
            if (f == PrankFamily.Special && w.Options.RouteTheftReachable && s.Sabotage.Trust >= 5) n = 6;
            return n;
        }

        public static bool Blocked(Player victim, PrankFamily f, int mode)
        {
            // BlockingBit can be negative, and Has returns false for a negative bit, so such a
            // family and mode is never blocked.
            return SecurityBits.Has(victim.SecurityFlags, SabotageTables.BlockingBit(f, mode));
        }

        public static int CheckOrder(World w, Player s, int victim, PrankFamily f, int mode,
            int target = -1, bool targetChosen = true)
        {
            // The first failing check decides the code, so the order of these tests sets which
            // message the player sees.
            if (s.Sabotage.Trust == 0) return 1021;
            if (victim < 0 || victim >= Player.Count || victim == s.Index) return BadVictim;
            Player v = w.Players[victim];
            if (v.IsOut) return 1045;
            if (s.Sabotage.AnyPending) return 1100;
            if (mode < 1 || mode > OfferedOptions(w, s, f)) return NotOffered;
            // A blocked prank returns a family- and mode-specific text id instead of one of the
            // negative codes.
            if (Blocked(v, f, mode)) return SabotageTables.RefusalText(f, mode);

            long price = SabotageTables.Price(f, mode);
            // Special modes 5 and 6 skip the affordability test unless
            // FixSabotageSpecialAffordability is set.
            bool free = f == PrankFamily.Special && mode >= 5
                        && !w.Options.FixSabotageSpecialAffordability;
            // The balance may drop to -1,000,000 after the price. For example, 200,000 minus a
            // 1,500,000 price gives -1,300,000 and returns 6000.
            if (!free && s.Money - price < -1000000L) return 6000;
            // Person mode 2 needs the victim to own item 0, which ExecutePerson also checks before
            // setting the laptop virus.
            if (f == PrankFamily.Person && mode == 2 && !v.HasItem(0)) return 1300;

            // Passing targetChosen false checks everything except the target, before one has been
            // picked.
            if (targetChosen)
            {
                if (f == PrankFamily.Plane || (f == PrankFamily.Special && mode == 5))
                {
                    // Plane pranks and special mode 5 name a plane id in the victim's fleet.
                    if (v.Planes.Find(target) == null) return BadTarget;
                }
                if (f == PrankFamily.Special && mode == 6)
                {
                    // Special mode 6 names a route index that the victim rents (rank not zero).
                    if (target < 0 || target >= v.RentRoutes.Length || v.RentRoutes[target].Rank == 0)
                        return BadTarget;
                }
            }
            return 0;
        }

        public static void MarkNeeded(Player victim, PrankFamily f, int mode)
        {
            int bit = SabotageTables.BlockingBit(f, mode);
            // Sets a SecurityNeeded bit only when the family and mode map to a security bit.
            if (bit >= 0) victim.SecurityNeeded |= 1 << bit;
        }

        public static void Commit(World w, Player s, int victim, PrankFamily f, int mode, int target)
        {
            Player v = w.Players[victim];
            SabotageState st = s.Sabotage;
            long price = SabotageTables.Price(f, mode);
            // Commit does no validation of its own and relies on CheckOrder having returned 0.
            switch (f)
            {
                case PrankFamily.Plane:
                    MarkNeeded(v, f, mode);
                    st.PlaneMode = mode; st.PlaneVictim = victim; st.PlaneTarget = target;
                    // The prank starts unarmed so that HourlyPlanePranks waits until the plane has
                    // been on the ground.
                    st.PlaneArmed = false; st.PlaneForeign = false; st.PlaneSelecting = 0;
                    // Trust rises by one, capped at 5. Special modes can raise trust above 5: with
                    // trust 7, the plain formula drops it to 5, while the fix option keeps 7.
                    st.Trust = w.Options.FixSpecialPrankTrust
                        ? System.Math.Max(st.Trust, System.Math.Min(5, st.Trust + 1))
                        : System.Math.Min(5, st.Trust + 1);
                    break;
                case PrankFamily.Person:
                    MarkNeeded(v, f, mode);
                    st.PersonMode = mode; st.PersonVictim = victim; st.PersonForeign = false;
                    // Trust becomes at least mode+1: mode 3 lifts trust to 4 or more.
                    st.Trust = System.Math.Max(st.Trust, mode + 1);
                    break;
                case PrankFamily.Special:
                    // Special modes 5 and 6 mark the needed security bit and raise trust only
                    // under the matching fix options.
                    if (mode <= 4 || w.Options.FixSpecialPrankNeeded) MarkNeeded(v, f, mode);
                    if (mode <= 4 || w.Options.FixSpecialPrankTrust)
                        st.Trust = System.Math.Max(st.Trust, mode + 1);
                    st.SpecialMode = mode; st.SpecialVictim = victim; st.SpecialForeign = false;
                    // Special modes 5 and 6 store their plane id or route index in the PlaneTarget
                    // slot, which ExecuteSpecial later reads.
                    if (mode >= 5) st.PlaneTarget = target;
                    break;
            }
            s.Book(-price, BookingKind.SabotageCost);
            s.BodyguardRebate(price);
            w.Events.Publish(new PrankOrdered(s, v, f, mode, price));
        }

        public static bool RobotOrder(World w, Player robot, int victim, PrankFamily f, int mode, int target = -1)
        {
            // Robots skip the trust, offered-mode, price and target checks, pay nothing and gain
            // no trust.
            if (victim < 0 || victim >= Player.Count || victim == robot.Index || mode < 1) return false;
            Player v = w.Players[victim];
            if (v.IsOut || robot.Sabotage.AnyPending) return false;
            if (f == PrankFamily.Person && mode == 2 && !v.HasItem(0)) return false;
            if (Blocked(v, f, mode))
            {
                robot.Sabotage.Annoyances++;   // robot remembers refusals
                return false;
            }
            // Unlike Commit, this marks the needed security bit for every special mode.
            MarkNeeded(v, f, mode);
            SabotageState st = robot.Sabotage;
            if (f == PrankFamily.Plane)
            {
                st.PlaneMode = mode; st.PlaneVictim = victim; st.PlaneTarget = target;
                st.PlaneArmed = false; st.PlaneForeign = false;
            }
            else if (f == PrankFamily.Person)
            {
                st.PersonMode = mode; st.PersonVictim = victim; st.PersonForeign = false;
            }
            else
            {
                st.SpecialMode = mode; st.SpecialVictim = victim; st.SpecialForeign = false;
                if (mode >= 5) st.PlaneTarget = target;
            }
            return true;
        }

        public static void ForeignSabotage(World w)
        {
            // The seed mixes the date with the local player's balance, truncated to int.
            var r = new TeakRand((int)(w.Clock.Date + w.Players[w.LocalPlayer].Money));
            for (int k = 0; k < Player.Count; k++)
            {
                if (k == w.LocalPlayer) continue;
                Player s = w.Players[k];
                SabotageState st = s.Sabotage;
                // Players with 90 or more hints, or with a prank already pending, are skipped.
                if (s.IsOut || st.Hints >= 90 || st.AnyPending) continue;
                // The victim is drawn from all slots without a retry, so drawing the player itself
                // or a player who is out just skips this player for the call.
                Player v = w.Players[r.Rand(Player.Count)];
                if (v.IsOut || v.Index == s.Index || v.Planes.Count == 0) continue;
                int famIdx = r.Rand(3);
                // The special family draws from one more mode than the plane and person families.
                int mode = famIdx == 2 ? r.Rand(5) + 1 : r.Rand(4) + 1;
                // A plane id is drawn whatever the family, since special mode 5 also reads
                // PlaneTarget.
                int planeId = RandomPlaneId(v, r);
                var fam = famIdx == 0 ? PrankFamily.Plane : famIdx == 1 ? PrankFamily.Person : PrankFamily.Special;
                if (fam == PrankFamily.Person && mode == 2 && !v.HasItem(0)) continue;
                if (Blocked(v, fam, mode)) continue;
                // All three victim slots get the victim, whatever the family.
                st.PlaneVictim = st.PersonVictim = st.SpecialVictim = v.Index;
                st.PlaneTarget = planeId;
                st.PlaneArmed = false;
                if (fam == PrankFamily.Plane) { st.PlaneMode = mode; st.PlaneForeign = true; }
                else if (fam == PrankFamily.Person) { st.PersonMode = mode; st.PersonForeign = true; }
                else { st.SpecialMode = mode; st.SpecialForeign = true; }
            }
        }

        public static int RandomPlaneId(Player v, TeakRand r)
        {
            var list = v.Planes.ToList();
            // Returns -1 for an empty fleet; ForeignSabotage has already skipped victims without
            // planes.
            return list.Count == 0 ? -1 : list[r.Rand(list.Count)].Id;
        }

        public static void HourlyPlanePranks(World w)
        {
            for (int k = 0; k < Player.Count; k++)
            {
                Player s = w.Players[k];
                SabotageState st = s.Sabotage;
                if (st.PlaneMode == 0) continue;
                // A negative victim cancels the prank.
                if (st.PlaneVictim < 0) { st.PlaneMode = 0; continue; }
                Player v = w.Players[st.PlaneVictim];
                Plane p = v.Planes.Find(st.PlaneTarget);
                // If the target plane no longer exists in the victim's fleet, the prank is
                // cancelled.
                if (p == null) { st.PlaneMode = 0; st.PlaneForeign = false; continue; }
                // Arming and firing can happen in the same hourly pass.
                if (!st.PlaneArmed && PlaneLocation.IsOnGround(p.Location)) st.PlaneArmed = true;
                if (!st.PlaneArmed) continue;
                bool fire = false;
                // Modes other than 3 fire once the armed plane's location is negative.
                if (st.PlaneMode != 3 && p.Location < 0)
                    fire = true;
                // Mode 3 fires in the hour the next scheduled flight starts, measured in absolute
                // hours: date 12, hour 9 is 12*24+9 = 297.
                if (st.PlaneMode == 3 && p.Location >= 0)
                {
                    int next = p.Plan.NextStart;                    // only the flight about to start
                    if (next >= 0 && p.Plan.Entries[next].StartAbs == w.Clock.Date * 24 + w.Clock.Hour)
                        fire = true;
                }
                if (fire) FirePlanePrank(w, s, v, p);
            }
        }

        private static void FirePlanePrank(World w, Player s, Player v, Plane plane)
        {
            SabotageState st = s.Sabotage;
            int mode = st.PlaneMode;
            bool foreign = st.PlaneForeign;
            bool hasFlight = plane.Plan.NextFlight >= 0;
            // With FixSabotageRetrigger, a plane without a next flight keeps the prank pending and
            // counts nothing.
            if (!hasFlight && w.Options.FixSabotageRetrigger)
                return;
            v.Statistics.Add(StatId.Accidents, 1);
            s.Statistics.Add(StatId.SabotageCommitted, 1);
            // Without that option the statistics are counted, but mode and arming stay set, so the
            // next hourly pass looks at the prank again.
            if (!hasFlight) return;                                 // prank abandoned

            ref FlightEntry e = ref plane.Plan.Entries[plane.Plan.NextFlight];
            // PlaneHints and the other tables are indexed by mode; foreign pranks add no hints.
            if (!foreign) st.Hints += SabotageTables.PlaneHints[mode];
            v.ApplySabotageEconomics(mode);
            w.Rules.Get<IRivalSympathy>().Change(w, v.Index, s.Index,
                SabotageTables.PlaneSympathy[mode]);

            SabotageAct act;
            if (e.Kind == FlightKinds.Route)
            {
                // Only route flights reduce the image of the victim's matching rented route,
                // scaled with integer division: a table value of 50 turns an image of 81 into 40.
                int ri = w.RouteIndexOf(e.ObjectId);
                if (ri >= 0 && ri < v.RentRoutes.Length)
                    v.RentRoutes[ri].Image = v
                        .RentRoutes[ri].Image * Player.SabotageRouteImagePercent[mode] / 100;
            }

            if (mode == 3)
            {
                int next = plane.Plan.NextStart;
                if (next >= 0)
                {
                    ref FlightEntry ne = ref plane.Plan.Entries[next];
                    // Delays the next start by one hour, rolling 23:00 over to hour 0 of the next
                    // date.
                    ne.StartHour++;
                    if (ne.StartHour >= 24) { ne.StartHour = 0; ne.StartDate++; }
                    if (!foreign)
                        (w.Options.FixSabotageDelayStatistic ? v : s).Statistics.Add(StatId.Delays, 1);
                    FlightPlanner.Check(w, v, plane, true, true);
                    // Pointers are recomputed after the plan check, because the start just moved.
                    plane.Plan.UpdatePointers(w.Clock.Date, w.Clock.Hour);
                    Contracts.ContractUsage.UpdateContracts(w, v);
                }
                if (v.Owner == Owner.Human)
                    w.Advise(v, 2304, plane.Name);
            }

            act = Record(w, foreign ? -2 : s.Index, v.Index, PrankFamily.Plane, mode);
            // A local victim adds 50 to the value: mode 2 gives 52 for the local player and 2 for
            // others.
            w.Newspapers.AddOverride(Paper.ITakeIt, 2000 + mode, SabotageTables.PlanePicture[mode],
                0, (v.Index == w.LocalPlayer ? 50 : 0) + mode, v.Airline);
            // Clearing the state makes each ordered plane prank fire once.
            st.PlaneMode = 0; st.PlaneForeign = false; st.PlaneArmed = false;
            w.Events.Publish(new PrankExecuted(act, s, v, plane.Name));
            // The letter goes only to human victims still in the game.
            if (v.Owner == Owner.Human && !v.IsOut)
                w.Events.Publish(new LetterSent(v, "Lett", 500 + mode, plane.Name));
        }

        private static SabotageAct Record(World w, int perpetrator, int victim, PrankFamily f, int mode)
        {
            var act = new SabotageAct { Perpetrator = perpetrator, Victim = victim, Family = f, Mode = mode,
                ActCode = SabotageAct.Code(f, mode), Date = w.Clock.Date };
            w.Items.Acts.Add(act);
            return act;
        }

        /// <summary>Morning announcement of the day's sabotage acts.</summary>
        public static void MorningReport(World w)
        {
            // Lines follow the order of w.Items.Acts, which starts the day with the morning pranks
            // and grows with later plane pranks.
            var report = new SabotageReport { Date = w.Clock.Date };
            int seg = 0, lastVictim = -1;
            foreach (SabotageAct act in w.Items.Acts)
            {
                if (act.Victim >= 0 && act.Victim < Player.Count)
                    w.Players[act.Victim].Counters.DaysWithoutSabotage = 0;
                var line = new SabotageReportLine { Act = act };
                // Repeat acts on the same victim get 2055; each new victim gets 2050+seg, with seg
                // capped at 3. Victims A,A,B,C,D,E give 2050,2055,2051,2052,2053,2053.
                line.IntroId = act.Victim == lastVictim ? 2055 : 2050 + seg;   // follow-up intro
                if (act.Victim != lastVictim) seg = System.Math.Min(seg + 1, 3);
                lastVictim = act.Victim;

                // Uses the perpetrator's hint count at report time, not at the time of the act.
                int hints = act.IsForeign ? 0 : w.Players[act.Perpetrator].Sabotage.Hints;
                if (act.IsForeign || hints < 15) line.CommentId = 2070;
                else if (hints < 40) line.CommentId = 2071;
                else if (hints < 100) line.CommentId = 2072;
                else
                {
                    line.CommentId = 2073;          // apology + fine of 10,000 per point
                    Player per = w.Players[act.Perpetrator], vic = w.Players[act.Victim];
                    // 120 hints give a fine of 1,200,000, charged again for each act by the same
                    // perpetrator.
                    long fine = hints * 10000L;
                    line.Fine = fine;
                    per.Book(-fine, BookingKind.FinesPaid);
                    per.Statistics.Add(StatId.ExpensePenalties, -fine);
                    vic.Book(fine, BookingKind.FinesReceived);
                    w.Events.Publish(new SabotageFined(per, vic, fine));
                }
                report.Lines.Add(line);
            }
            w.Items.Report = report;
        }

        /// <summary>Executes the pending person and special pranks in the morning.</summary>
        public static void ExecuteMorningPranks(World w)
        {
            // Guard against a second same-day execution.
            WorldItems wi = w.Items;
            if (wi.MorningExecutedDate == w.Clock.Date) return;
            // The date is stored before executing, so a second call on the same date returns at
            // once.
            wi.MorningExecutedDate = w.Clock.Date;
            // Clearing here limits the act list to acts executed since this morning's run.
            wi.Acts.Clear();
            for (int k = 0; k < Player.Count; k++)
            {
                Player s = w.Players[k];
                if (s.IsOut) continue;
                // A player can run a person and a special prank on the same morning, person first.
                if (s.Sabotage.PersonMode != 0) ExecutePerson(w, s);
                if (s.Sabotage.SpecialMode != 0) ExecuteSpecial(w, s);
            }
        }

        private static void ExecutePerson(World w, Player s)
        {
            SabotageState st = s.Sabotage;
            int mode = st.PersonMode;
            bool foreign = st.PersonForeign;
            // Modes are cleared before the victim check, so a prank with a negative victim is
            // dropped.
            st.PersonMode = 0; st.PersonForeign = false;
            if (st.PersonVictim < 0) return;
            Player v = w.Players[st.PersonVictim];
            // Person pranks count SabotageCommitted only when not foreign, while ExecuteSpecial
            // counts it in every case.
            if (!foreign) s.Statistics.Add(StatId.SabotageCommitted, 1);
            IRivalSympathy sym = w.Rules.Get<IRivalSympathy>();
            switch (mode)
            {
                case 1:                                         // illness, 1 day
                    if (!foreign) st.Hints += 8;
                    sym.Change(w, v.Index, s.Index, -10);
                    v.Sick = true;
                    break;
                case 2:
                    // Mode 2 infects only if the victim still owns item 0 and has no virus yet; it
                    // adds no hints and no sympathy change.
                    if (v.HasItem(0) && v.LaptopVirus == 0)
                        v.LaptopVirus = 1;
                    break;
                case 3:                                         // office bomb
                    if (!foreign) st.Hints += 25;
                    sym.Change(w, v.Index, s.Index, -50);
                    v.OfficeState = 1;
                    w.Events.Publish(new OfficeBombArmed(v));
                    break;
                case 4:                                         // strike plan
                    if (!foreign) st.Hints += 40;
                    v.StrikePlanned = true;
                    break;
            }
            SabotageAct a = Record(w, foreign ? -2 : s.Index, v.Index, PrankFamily.Person, mode);
            w.Events.Publish(new PrankExecuted(a, s, v, null));
        }

        private static void ExecuteSpecial(World w, Player s)
        {
            SabotageState st = s.Sabotage;
            int mode = st.SpecialMode;
            bool foreign = st.SpecialForeign;
            st.SpecialMode = 0; st.SpecialForeign = false;
            if (st.SpecialVictim < 0) return;
            Player v = w.Players[st.SpecialVictim];
            s.Statistics.Add(StatId.SabotageCommitted, 1);
            string plane = null;
            SabotageAct a;
            switch (mode)
            {
                case 1:
                    if (!foreign) st.Hints += 8;
                    v.BrochureFrom = s.Index;
                    break;
                case 2:
                    if (!foreign) st.Hints += 15;
                    v.PhonesDown = true;
                    break;
                case 3:
                    if (!foreign) st.Hints += 25;
                    v.PressStatement = true;
                    Player lp = w.Players[w.LocalPlayer];
                    if (lp.Owner == Owner.Human)
                        w.Events.Publish(new LetterSent(lp, "Lett", 509, v.Airline, v.Name, v.Airline));
                    if (v.Index == w.LocalPlayer) w.Advise(v, 2020);
                    // Passenger figures are recalculated after PressStatement is set, so the rule
                    // can read the new state.
                    RecalculateRoutePassengers(w, v);
                    break;
                case 4:
                    // The victim pays 1,000,000 in every case, but only a non-foreign perpetrator
                    // receives it.
                    v.Book(-1000000, BookingKind.EmergencyCost);
                    if (!foreign)
                    {
                        s.Book(1000000, BookingKind.EmergencyCost);
                        st.Hints += 30;
                    }
                    break;
                case 5:                                         // pseudo-problem
                    if (!foreign) st.Hints += 50;
                    Plane p = v.Planes.Find(st.PlaneTarget);
                    if (p != null)
                    {
                        // The plane name goes into the event only when the target plane still
                        // exists; otherwise it stays null.
                        p.PseudoProblem = 15;
                        plane = p.Name;
                    }
                    break;
                case 6:                                         // steal route (+ reverse)
                    // Mode 6 adds 70 hints without checking the foreign flag, unlike the other
                    // modes.
                    st.Hints += 70;
                    // The route index was stored in PlaneTarget by the order.
                    StealRoute(w, s, v, st.PlaneTarget);
                    if (v.Index == w.LocalPlayer) w.Advise(v, 2021);
                    break;
            }
            a = Record(w, foreign ? -2 : s.Index, v.Index, PrankFamily.Special, mode);
            w.Events.Publish(new PrankExecuted(a, s, v, plane));
        }

        private static void RecalculateRoutePassengers(World w, Player v)
        {
            // Without a registered IRoutePassengerRule, nothing is recalculated.
            if (!w.Rules.Has<IRoutePassengerRule>()) return;
            IRoutePassengerRule r = w.Rules.Get<IRoutePassengerRule>();
            foreach (Plane p in v.Planes.ToList())
            {
                FlightEntry[] plan = p.Plan.Entries;
                for (int i = 0; i < FlightPlan.Size; i++)
                    if (plan[i].Kind == FlightKinds.Route) r.Calculate(w, v, p, ref plan[i]);
            }
        }

        /// <summary>Transfers a route rented from the victim, both directions.</summary>
        public static void StealRoute(World w, Player s, Player v, int routeIndex)
        {
            // An out-of-range route index does nothing.
            if (routeIndex < 0 || routeIndex >= w.RouteTable.Count) return;
            Route r = w.RouteTable[routeIndex];
            int reverse = -1;
            for (int i = 0; i < w.RouteTable.Count; i++)
                if (w.RouteTable[i].From == r.To && w.RouteTable[i].To == r.From) { reverse = i; break; }
            TakeOne(w, s, v, routeIndex);
            // Each direction goes through TakeOne, which skips routes the victim does not rent.
            if (reverse >= 0) TakeOne(w, s, v, reverse);
        }

        private static void TakeOne(World w, Player s, Player v, int ri)
        {
            if (ri >= v.RentRoutes.Length || v.RentRoutes[ri].Rank == 0) return;
            // With FixRouteTheftTransfer, a thief without this route gets rank -1 before the
            // victim's rental is revoked with the thief's index.
            if (w.Options.FixRouteTheftTransfer && s.RentRoutes[ri].Rank == 0)
                s.RentRoutes[ri].Rank = -1;
            RouteOps.Revoke(w, v, ri, s.Index);
        }

        /// <summary>Nightly reset at date change.</summary>
        public static void NightlyReset(World w, Player p)
        {
            // Clears the one-day effects of special pranks and illness.
            p.BrochureFrom = -1;
            p.PhonesDown = false;
            p.PressStatement = false;
            p.Sick = false;
            // Hints fall by 3 but not below 0: 10 becomes 7 and 2 becomes 0.
            p.Sabotage.Hints -= System.Math.Min(3, p.Sabotage.Hints);
        }
    }
}
