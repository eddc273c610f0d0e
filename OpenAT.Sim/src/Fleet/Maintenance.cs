/*
 * Runs a nightly pass for one player. Each plane's flight plan is rolled over first. Planes not at
 * least two points above their target then have their daily balance history shifted, and their
 * condition is moved by the registered maintenance rule. Part and labour costs of any improvement
 * are summed along the way. On difficulty 50, scenario events may damage or remove planes before
 * the total is booked through the maintenance booking rule and published as a MaintenanceBooked
 * event.
 */
using System;
using OpenAT.Sim.Contracts;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Fleet
{
    public static class Maintenance
    {
        /// <summary>Monthly repair price per plane by mechanic level 0..3.</summary>
        public static readonly int[] RepairPrice = { 1200, 18000, 48000, 150000 };

        /// <summary>Nightly pass over all planes: rolls the flight plans over,
        /// ages the daily balances, applies the daily condition change and
        /// books the repair costs.</summary>
        public static void NightlyUpkeep(World w, Player p)
        {
            // Clamped to 0..3 so it can index RepairPrice; mode 2 gives a daily rate of 48000 / 30
            // = 1600.
            int mode = Math.Max(0, Math.Min(3, w.Rules.Get<IMechanicLevel>().Level(w, p)));
            int dailyRate = RepairPrice[mode] / 30;
            var rule = w.Rules.Get<IMaintenanceRule>();
            // A single generator, built from the current date, is shared by all planes this night.
            var rand = new TeakRand(w.Clock.Date);
            long extra = 0;

            // Slots run from last to first, skipping empty ones, and the slot index is passed on
            // to the condition rule.
            for (int slot = p.Planes.Capacity - 1; slot >= 0; slot--)
            {
                var plane = p.Planes[slot];
                if (plane == null) continue;

                // Every plane is rolled over before the condition test, including planes whose
                // upkeep is skipped.
                FlightPlanner.Rollover(w, p, plane);
                // Skipped planes get no balance shift, condition change or cost, yet the booking
                // below still charges every plane in Planes.Count.
                if (plane.Condition >= plane.TargetCondition + 2) continue;

                // Today's balance is charged the daily rate, moved into the seven-day history at
                // index 1, and restarted at 0; the oldest day drops off.
                plane.Balances[0] -= dailyRate;
                for (int day = 6; day >= 1; day--)
                    plane.Balances[day] = plane.Balances[day - 1];
                plane.Balances[0] = 0;

                int before = plane.Condition;
                if (plane.Condition < plane.WorstCondition)
                    plane.WorstCondition = plane.Condition;
                plane.Condition = rule.DailyCondition(w, p, plane, slot, mode, rand);
                if (plane.Condition > plane.TargetCondition)
                    plane.Condition = plane.TargetCondition;

                long overshoot = 0;
                // Any rise of more than 20 points above the worst condition is overshoot, charged
                // as parts, and the worst mark is raised so those points aren't charged again.
                // Example: worst 30 and condition 58 give an overshoot of 8 and a new worst of 38.
                if (plane.Condition > plane.WorstCondition + 20)
                {
                    overshoot = plane.Condition - (plane.WorstCondition + 20);
                    plane.WorstCondition = plane.Condition < 20 ? 0 : plane.Condition - 20;
                }

                plane.MaintenanceCosts += dailyRate;
                if (plane.Condition <= before) continue;

                // With the repair-cost option, overshoot * Price is computed in long; otherwise
                // overshoot is narrowed to int first.
                long partCost = w.Options.FixRepairCostOverflow
                    ? overshoot * plane.Price / 110
                    : (int)overshoot * plane.Price / 110;
                // Labour grows with points gained, age and low condition, computed in float and
                // truncated. Example: 5 points, factor 1, build year 2000, ending at 80: 5 * 10 *
                // 100 / 100 = 50, then 50 * 120 / 100 = 60.
                int labour = (int)((plane.Condition - before) * 10 * plane.MaintenanceFactor
                                   * (2100 - plane.BuildYear) / 100f * (200 - plane.Condition) / 100f);
                extra += partCost + labour;
                plane.MaintenanceCosts += partCost + labour;
                plane.WorstCondition = Math.Max(plane.WorstCondition, plane.Condition - 20);
            }

            // Runs before the total, so a plane removed on day 40 is left out of the count charged
            // below.
            if (w.Difficulty == 50)
                Atfs10PlaneEvents(w, p);

            // The event amount repeats the direct booking formula; the amount actually booked
            // comes from the registered rule.
            long total = extra + (long)RepairPrice[mode] * p.Planes.Count / 30;
            w.Rules.Get<IMaintenanceBooking>().Book(w, p, extra, p.Planes.Count, mode);
            w.Events.Publish(new MaintenanceBooked { Player = p, Amount = total });
        }

        /// <summary>Scenario events: a random plane is lost on day 40, all
        /// planes take heavy damage on day 35.</summary>
        private static void Atfs10PlaneEvents(World w, Player p)
        {
            int date = w.Clock.Date;
            if (date == 40 && p.Planes.Count > 0)
            {
                var rand = new TeakRand(date + p.Index);
                // pick counts down across occupied slots from the highest slot, and the plane at
                // which it reaches zero is removed.
                int pick = rand.Rand(p.Planes.Count) + 1;
                for (int slot = p.Planes.Capacity - 1; slot >= 0; slot--)
                {
                    if (p.Planes[slot] == null) continue;
                    if (--pick == 0)
                    {
                        p.Planes.Remove(p.Planes[slot].Id);
                        break;
                    }
                }
                // The fleet changed, so contract usage and crew assignment are recomputed.
                ContractUsage.UpdateContracts(w, p);
                w.Rules.Get<ICrewMapping>().MapCrew(w, p);
            }

            if (date == 35)
            {
                foreach (var plane in p.Planes.Items)
                {
                    // Example: condition 70 drops to 30, and a target of 90 is capped at 40, which
                    // also limits later repairs.
                    plane.Condition = Math.Max(0, plane.Condition - 40);
                    plane.TargetCondition = Math.Min(plane.TargetCondition, plane.Condition + 10);
                }
            }
        }
    }
}
