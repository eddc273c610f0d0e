/*
 * Keeps the player's crew assignments in step with the fleet that the operations bridge reports,
 * and handles salaries, morale and personnel-advisor remarks for the player's workers. MapWorkers
 * counts the crew already on each plane, takes excess attendants off, hands free crew to planes
 * that are short through MapFreeCrew, and stores the net result in PilotSurplus and
 * AttendantSurplus. MapWorkerOverflow only takes excess crew off. Both rebuild the per-plane _crew
 * table that Crew and CrewQuality read. Each assignment lives in Worker.PlaneId, where -1 means
 * unassigned, so these methods change the world's shared worker pool directly, and a salary cut
 * that makes a worker quit reruns MapWorkers.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Staff;

namespace OpenAT.Sim;

public sealed partial class Player
{
    /// <summary>Assigns the player's pilots and attendants to planes, works out
    /// the surplus (or shortfall) of each kind, lets the personnel advisor comment
    /// on a change and records crew counts and quality per plane.</summary>
    public void MapWorkers(bool advice)
    {
        // Without a world there is no fleet and no pool, so nothing changes and the surplus fields
        // keep their old values.
        World w = World;
        if (w == null) return;
        IReadOnlyList<PlaneSnapshot> planes = w.OperationsBridge.Planes(w, this);
        List<Worker> pool = w.Workers.Workers;
        // The surpluses from before this run are kept only so that step 5 can tell whether
        // anything changed and whether the advisor should speak.
        int pilots = PilotSurplus, attendants = AttendantSurplus;
        // x and xa start as counts of free pilots and attendants. Each assignment lowers them and
        // step 4 subtracts the remaining shortfall, so they end as a net surplus (positive) or a
        // shortage (negative).
        int x = 0, xa = 0, count = planes.Count;
        var pil = new int[count]; var att = new int[count];
        // byId maps a plane id to its position in the snapshot list, so the per-plane counters pil
        // and att can be reached from a worker's PlaneId.
        var byId = new Dictionary<int, int>();
        for (int i = 0; i < count; i++) byId[planes[i].Id] = i;

        // 1) crew already on board; crew without a valid plane is free
        foreach (Worker wk in pool)
        {
            if (wk.Employer != Index || wk.Type < WorkerType.Pilot) continue;
            // A worker whose PlaneId is not among the snapshot's planes is reset to -1 here, so
            // the later steps treat it as free crew.
            if (wk.PlaneId == -1 || !byId.ContainsKey(wk.PlaneId))
            {
                wk.PlaneId = -1;
                if (wk.IsPilot) x++;
                if (wk.IsAttendant) xa++;
                continue;
            }
            int i = byId[wk.PlaneId];
            if (wk.IsPilot) pil[i]++;
            if (wk.IsAttendant) att[i]++;
        }

        // 2) attendants beyond a plane's capacity leave it
        for (int i = 0; i < count; i++)
            while (att[i] > planes[i].MaxAttendants)
            {
                // removed stops the while loop from spinning forever if the counter says there are
                // too many attendants but no matching attendant is found in the pool.
                bool removed = false;
                foreach (Worker wk in pool)
                    if (wk.Employer == Index && wk.IsAttendant && wk.PlaneId == planes[i].Id)
                    {
                        wk.PlaneId = -1;
                        att[i]--;
                        xa++;
                        removed = true;
                        break;
                    }
                if (!removed) break;
            }

        // 3) free crew goes to the planes that lack it; with the fix, surplus
        //    attendants then move on to planes still short of them
        bool fix = w.Options.FixCrewMapping;
        // MapFreeCrew lowers x and xa as it places crew, which is why they are passed by
        // reference.
        MapFreeCrew(pool, planes, pil, att, ref x, ref xa, fix);
        // With FixCrewMapping on, each pass measures the attendants missing below
        // RequiredAttendants and the attendants above it across the whole fleet. It frees
        // attendants from overfull planes and lets MapFreeCrew place them again. The cap of 1000
        // passes ends the loop if it never settles.
        for (int pass = 0; fix && pass < 1000; pass++)
        {
            int attendantDeficit = 0, attendantExcess = 0;
            for (int i = 0; i < count; i++)
            {
                attendantDeficit += Math.Max(planes[i].RequiredAttendants - att[i], 0);
                attendantExcess += Math.Max(att[i] - planes[i].RequiredAttendants, 0);
            }
            // Nothing can be moved when no plane is short of attendants or no plane has any to
            // spare.
            if (attendantDeficit <= 0 || attendantExcess <= 0) break;
            foreach (Worker wk in pool)
            {
                // Only attendants on known planes that still hold more than they require are
                // freed. att is updated as each attendant leaves, so a plane stops giving
                // attendants once it is down to its requirement.
                if (wk.Employer != Index || !wk.IsAttendant || wk.PlaneId == -1
                    || !byId.TryGetValue(wk.PlaneId, out int i)
                    || att[i] <= planes[i].RequiredAttendants) continue;
                att[i]--;
                wk.PlaneId = -1;
                xa++;
                // Both counters drop for each freed attendant, and the scan stops once either
                // reaches zero, so no more attendants leave than the short planes can take.
                if (--attendantDeficit <= 0 || --attendantExcess <= 0) break;
            }
            MapFreeCrew(pool, planes, pil, att, ref x, ref xa, fix);
        }

        // 4) subtract what the planes still lack
        for (int i = 0; i < count; i++)
        {
            // Example: a plane that requires 2 pilots but has 1 lowers x by 1, so a leftover
            // surplus of 1 becomes 0. Attendant shortfall is measured against MaxAttendants, so a
            // plane below its capacity counts as short even when its required number is met.
            if (planes[i].RequiredPilots > pil[i]) x -= planes[i].RequiredPilots - pil[i];
            if (planes[i].MaxAttendants > att[i]) xa -= planes[i].MaxAttendants - att[i];
        }
        PilotSurplus = x;
        AttendantSurplus = xa;
        UpdateWalkSpeed();

        // 5) the advisor's say-so
        if (advice && HasAdvisor(AdvisorType.Personnel))
        {
            const int P = (int)AdvisorType.Personnel;
            // Pilot news takes priority: attendant news is published only when the pilot surplus
            // did not change.
            if (pilots != x)
            {
                // Exactly one of the four checks matches any x: above zero, zero, minus one, or
                // below minus one. In the last case the message carries the shortage as a positive
                // number.
                if (x > 0) World.Events.Publish(new AdvisorMessage(this, P, 1200, x));
                if (x == 0) World.Events.Publish(new AdvisorMessage(this, P, 1201));
                if (x == -1) World.Events.Publish(new AdvisorMessage(this, P, 1202));
                if (x < -1) World.Events.Publish(new AdvisorMessage(this, P, 1203, -x));
            }
            else if (attendants != xa)
            {
                if (xa > 0) World.Events.Publish(new AdvisorMessage(this, P, 1250, xa));
                if (xa == 0) World.Events.Publish(new AdvisorMessage(this, P, 1251));
                if (xa == -1) World.Events.Publish(new AdvisorMessage(this, P, 1252));
                if (xa < -1) World.Events.Publish(new AdvisorMessage(this, P, 1253, -xa));
            }
        }

        // counters + skill for the result panel
        _crew.Clear();
        // _crew has just been cleared, so planes that left the fleet drop out of it and Crew falls
        // back to quality 60 for them.
        for (int i = 0; i < count; i++)
        {
            // Quality is the integer mean talent of every worker of this player on the plane. For
            // example, talents 70 and 81 give 151 / 2 = 75, and a plane with no crew gets 60.
            int skill = 0, crew = 0;
            foreach (Worker wk in pool)
                if (wk.Employer == Index && wk.PlaneId == planes[i].Id) { skill += wk.Talent; crew++; }
            _crew[planes[i].Id] = new CrewInfo
            {
                Pilots = pil[i],
                Attendants = att[i],
                Quality = crew > 0 ? skill / crew : 60
            };
        }
    }

    /// <summary>
    /// Places each free pilot or attendant of this player on the plane whose shortfall below its
    /// requirement is smallest. For example, with deficits of 3 and 1 the worker goes to the plane
    /// missing 1; ties go to the earlier plane because the comparison is strict. pil and att are
    /// updated at once, so later workers see the new deficits.
    /// </summary>
    private void MapFreeCrew(List<Worker> pool, IReadOnlyList<PlaneSnapshot> planes,
        int[] pil, int[] att, ref int xP, ref int xA, bool fix)
    {
        int count = planes.Count;
        foreach (Worker wk in pool)
        {
            if (wk.Employer != Index || !(wk.IsPilot || wk.IsAttendant) || wk.PlaneId != -1)
                continue;
            // 999 stands for "no candidate yet"; any real deficit is smaller than it.
            int want = 999, best = -1;
            for (int i = 0; i < count; i++)
            {
                PlaneSnapshot plane = planes[i];
                if (!(wk.IsPilot && pil[i] < plane.RequiredPilots
                      || wk.IsAttendant && att[i] < plane.RequiredAttendants))
                    continue;
                int deficit = wk.IsPilot ? plane.RequiredPilots - pil[i]
                                         : plane.RequiredAttendants - att[i];
                if (deficit < want) { want = deficit; best = i; }
            }
            // A pilot for whom no plane is short of pilots stays free and keeps counting toward
            // the pilot surplus.
            if (best != -1)
            {
                wk.PlaneId = planes[best].Id;
                if (wk.IsPilot) { pil[best]++; xP--; }
                else { att[best]++; xA--; }
            }
            else if (wk.IsAttendant)
            {
                // An attendant that no plane requires is put on a plane that still has room below
                // MaxAttendants; when the last parameter is true, the search stops at the first
                // such plane.
                for (int i = 0; i < count; i++)
                    if (att[i] < planes[i].MaxAttendants)
                    {
                        wk.PlaneId = planes[i].Id;
                        att[i]++;
                        xA--;
                        if (fix) break;
                    }
            }
        }
    }

    /// <summary>Takes pilots above a plane's requirement and attendants above its
    /// capacity off the plane, records crew counts and quality per plane, and
    /// lets the advisor report when anyone was taken off.</summary>
    public void MapWorkerOverflow(bool advice)
    {
        World w = World;
        if (w == null) return;
        IReadOnlyList<PlaneSnapshot> planes = w.OperationsBridge.Planes(w, this);
        List<Worker> pool = w.Workers.Workers;
        int count = planes.Count;
        var pil = new int[count];
        var att = new int[count];
        var byId = new Dictionary<int, int>();
        for (int i = 0; i < count; i++) byId[planes[i].Id] = i;
        // Only workers on planes in the snapshot are counted. Unlike MapWorkers, workers pointing
        // at unknown plane ids are left unchanged here.
        foreach (Worker wk in pool)
        {
            if (wk.Employer != Index || wk.Type < WorkerType.Pilot || wk.PlaneId == -1
                || !byId.TryGetValue(wk.PlaneId, out int i)) continue;
            if (wk.IsPilot) pil[i]++;
            if (wk.IsAttendant) att[i]++;
        }
        bool shed = false;
        for (int i = 0; i < count; i++)
        {
            // Free returns false when no matching worker is left, which also ends the loop. Pilots
            // are trimmed down to RequiredPilots, but attendants only down to MaxAttendants.
            while (planes[i].RequiredPilots < pil[i] && Free(pool, planes[i].Id, true))
            {
                pil[i]--;
                shed = true;
            }
            while (planes[i].MaxAttendants < att[i] && Free(pool, planes[i].Id, false))
            {
                att[i]--;
                shed = true;
            }
        }
        // The crew table is rebuilt as in MapWorkers, but PilotSurplus, AttendantSurplus and the
        // walk speed are left as they were.
        _crew.Clear();
        for (int i = 0; i < count; i++)
        {
            int skill = 0, crew = 0;
            foreach (Worker wk in pool)
                if (wk.Employer == Index && wk.PlaneId == planes[i].Id) { skill += wk.Talent; crew++; }
            _crew[planes[i].Id] = new CrewInfo
            {
                Pilots = pil[i],
                Attendants = att[i],
                Quality = crew > 0 ? skill / crew : 60
            };
        }
        // The secretary speaks at most once per call, and only when at least one worker was taken
        // off.
        if (shed && advice)
            World.Events.Publish(new AdvisorMessage(this, AdvisorMessage.Secretary, 1260));
    }

    /// <summary>Takes one crew member of the given kind off the plane.</summary>
    private bool Free(List<Worker> pool, int planeId, bool pilot)
    {
        // The first matching worker in pool order is the one taken off.
        foreach (Worker wk in pool)
            if (wk.Employer == Index && (pilot ? wk.IsPilot : wk.IsAttendant) && wk.PlaneId == planeId)
            {
                wk.PlaneId = -1;
                return true;
            }
        return false;
    }

    /// <summary>The daily salary booking (a 30th of the monthly sum) for human
    /// players, with each plane's balance charged its crew's daily salaries.</summary>
    public void BookSalaries()
    {
        // Only Owner.Human is charged here; remote human and computer players return at once.
        if (Owner != Owner.Human) return;
        long sum = 0;
        foreach (Worker wk in StaffMembers()) sum += wk.Salary;
        // Each plane's balance is charged its crew's salaries divided by 30 per worker, while the
        // booked total divides the sum. For example, two crew members at 45 each cost the plane 1
        // + 1 = 2, but the booking is 90 / 30 = 3.
        foreach (OpenAT.Sim.Fleet.Plane plane in Planes.Items)
            plane.Balances[0] -= CrewSalaryPerDay(plane.Id);
        // A zero total books no statement line.
        if (sum != 0) Book(-sum / 30, 2070);
    }

    /// <summary>The personnel advisor's remark on surplus or shortfall of crew,
    /// or null when there is no advisor or nothing to say.</summary>
    public AdvisorMessage PersonnelAdvisorRemark(int tolerance)
    {
        if (!HasAdvisor(AdvisorType.Personnel)) return null;
        const int P = (int)AdvisorType.Personnel;
        int x = PilotSurplus, xa = AttendantSurplus;
        AdvisorMessage m = null;
        // The checks run in order, so at most one message results: pilot surplus above the
        // tolerance first, then attendant surplus, then both kinds short (carrying both shortages
        // as positive numbers), then each shortage alone.
        if (x > tolerance) m = new AdvisorMessage(this, P, 1100, x);
        else if (xa > tolerance) m = new AdvisorMessage(this, P, 1101, xa);
        else if (x < 0 && xa < 0) m = new AdvisorMessage(this, P, 1104, -x, -xa);
        else if (x < 0) m = new AdvisorMessage(this, P, 1102, -x);
        else if (xa < 0) m = new AdvisorMessage(this, P, 1103, -xa);
        if (m != null) m.Comment = true;
        return m;
    }

    /// <summary>Publishes the personnel advisor's remark, if any.</summary>
    public void UpdatePersonnelAdvisor(int tolerance)
    {
        AdvisorMessage message = PersonnelAdvisorRemark(tolerance);
        if (message != null) World?.Events.Publish(message);
    }

    // ---------- worker management ----------
    /// <summary>Raises or cuts a salary by 10%. A raise is capped at 1,000,000 and
    /// cheers the worker up; a cut makes the worker unhappy, and a worker whose
    /// happiness falls below -100 quits.</summary>
    public void ChangeSalary(Worker wk, bool raise)
    {
        if (raise)
        {
            long before = wk.Salary;
            // The 10% is taken on whole hundreds: a salary of 5000 becomes 5500, while 99 gains
            // nothing. Happiness rises only when the salary actually changed, so a salary already
            // at the cap or a tiny one brings no cheer.
            wk.Salary += wk.Salary / 100 * 10;
            if (wk.Salary > 1000000) wk.Salary = 1000000;
            if (wk.Salary != before) wk.Happiness += 20;
        }
        else
        {
            wk.Salary -= wk.Salary / 100 * 10;
            wk.Happiness -= 25;
            // For example, happiness -80 falls to -105 after a cut and the worker quits. The pool
            // is told only for human owners with a world. The worker then returns to the reserve
            // with its original salary and happiness 100, and the crew is remapped without advice.
            if (wk.Happiness < -100)
            {
                if (Owner == Owner.Human && World != null)
                    WorkerPool.Quit(World, this, wk);
                wk.Employer = WorkerType.Reserve;
                wk.Salary = wk.OriginalSalary;
                wk.Happiness = 100;
                MapWorkers(false);
            }
        }
    }

    public void ChangeAllSalaries(bool raise)
    {
        if (World == null) return;
        // ToArray copies the list first, so the foreach stays valid even if a quitting worker
        // changes the pool's list.
        foreach (Worker wk in World.Workers.Workers.ToArray())
            if (wk.Employer == Index) ChangeSalary(wk, raise);
    }

    /// <summary>Adds happiness in steps of 10 while the local player's staff mood
    /// is below 20, at most 1000 times.</summary>
    public void PumpMorale()
    {
        if (World == null) return;
        var pool = World.Workers;
        for (int me = World.LocalPlayer, i = 0; i < 1000 && pool.Mood(me) < 20; i++)
            pool.AddHappiness(Index, 10);
    }

    /// <summary>The personnel advisor's comment on a worker, 0 without an advisor.</summary>
    public int ApplicantComment(int workerIndex)
    {
        // Without a personnel advisor (quality 0) or without a world, the result 0 means no
        // comment.
        int quality = AdvisorQuality(AdvisorType.Personnel);
        if (quality == 0 || World == null) return 0;
        Worker wk = World.Workers[workerIndex];
        // An applicant still in the reserve gets a remark chosen only by Sex.
        if (wk.Employer == WorkerType.Reserve)
            return wk.Sex == 1 ? 1005 : 1004;
        // An advisor applicant whose kind is already on staff is compared with the best talent of
        // that kind; an applicant for personnel advisor gets 1272 at once.
        if (wk.IsAdvisor && HasAdvisor((AdvisorType)wk.Type))
        {
            if (wk.Type == (int)AdvisorType.Personnel) return 1272;
            if (wk.Talent <= AdvisorQuality((AdvisorType)wk.Type)) return 1270;
            return 1271;
        }
        // This is a fixed gate derived from the worker index. For example, index 3 gives 23331 %
        // 100 = 31, so an advisor of quality 30 or less returns 1000 instead of judging talent.
        if (workerIndex * 7777L % 100 > quality) return 1000;
        if (wk.Talent <= 25) return 1006;
        if (wk.Talent <= 45) return 1007;
        // Above talent 45 the remark depends on QualityRatio. Ratios from -5 to 5 give 1002, and a
        // ratio above 5 splits at talent 90.
        int ratio = World.Workers.QualityRatio(workerIndex);
        if (ratio < -5) return 1001;
        if (ratio > 5) return wk.Talent < 90 ? 1003 : 1008;
        return 1002;
    }
}
