/*
 * Keeps every worker in one list, with the name tables used for generated workers. Employer is the
 * hiring player's index, WorkerType.Reserve, or WorkerType.Jobless for workers offered as
 * applicants. NewDay tops up talented reserves and drains happiness at human employers with a low
 * image. It then lets unhappy workers quit, returns leftover applicants to reserve and picks new
 * ones. Draws are seeded from the clock's date and start time, so a given day replays identically.
 */
namespace OpenAT.Sim.Staff;

public sealed class WorkerPool
{
    public readonly List<Worker> Workers     = new();
    public readonly List<string> FemaleNames = new();
    public readonly List<string> MaleNames   = new();
    public readonly List<string> LastNames   = new();
    /// <summary>
    /// A separate generator, reseeded in each CheckShortage, so drawing names does not shift the
    /// main per-day sequence.
    /// </summary>
    public readonly Core.TeakRand NameRandom = new();

    public  int    Count => Workers.Count;
    public  Worker this[int i] => Workers[i];

    public void Init(OpenAT.Sim.Data.WorkerTables? t)
    {
        Workers.Clear(); FemaleNames.Clear(); MaleNames.Clear(); LastNames.Clear();
        if (t == null) return;
        foreach (var r in t.Rows)
            Workers.Add(new Worker
            {
                Name = r.Name, Sex = r.Sex, Type = r.Type, Salary = r.Salary,
                OriginalSalary = r.Salary, Talent = r.Talent, Age = r.Age, Comment = r.Comment,
                Employer = WorkerType.Reserve, PlaneId = -1, Happiness = 100,
            });
        FemaleNames.AddRange(t.FemaleNames);
        MaleNames.AddRange(t.MaleNames);
        LastNames.AddRange(t.LastNames);
    }

    // Staff.c: srand(Date + Time)
    private static int Seed(World w) => (int)(w.Clock.Date + w.Clock.StartTime);

    // Staff::EndOfDay, minus the popups
    public void NewDay(World w)
    {
        // Runs first, so any workers it adds are already in the list for the happiness loop and
        // the applicant picks.
        CheckShortage(w);

        // A fresh generator with the same seed CheckShortage used, so both start from an identical
        // sequence.
        var rand = new Core.TeakRand(Seed(w));
        for (int i = 0; i < Workers.Count; i++)
        {
            var wk = Workers[i];
            wk.WarnedToday = false;
            if (!wk.IsEmployed) continue;
            var emp = w.Players[wk.Employer];
            int delta = 0;
            // Only human employers with Image below 500 drain happiness. Image 300 gives 1 step,
            // -200 gives 2 and -600 gives 3.
            if (emp.Owner == PlayerKind.Human && emp.Image < 500) delta = 1;
            if (delta > 0 && emp.Image < 0)    delta++;
            if (delta > 0 && emp.Image < -500) delta++;
            while (delta > 0)
            {
                wk.Happiness--;
                // Each step costs 1, plus 20 more while the salary is below its original level.
                // Two steps under a pay cut therefore cost 42.
                if (wk.Salary < wk.OriginalSalary) wk.Happiness -= 20;
                if (wk.Happiness < -100)
                {
                    if (emp.Owner == PlayerKind.Human) Quit(w, emp, wk);
                    // A computer player loses the worker without any event being published; only
                    // humans get the quit events.
                    wk.Employer = WorkerType.Reserve;
                    emp.MapWorkers(false);
                    break;
                }
                delta--;
            }
        }

        // Unhired applicants from the previous day go back to reserve before today's picks.
        foreach (var wk in Workers) if (wk.Employer == WorkerType.Jobless) wk.Employer = WorkerType.Reserve;

        // Each wanted count is drawn before its pass, and the second pass takes only attendants.
        PickApplicants(rand, 10 + rand.Rand(10), anyType: true);  // everyone
        PickApplicants(rand, 5 + rand.Rand(2), anyType: false);
    }

    // TryRecruiting3: "certain people will show up".
    private void PickApplicants(Core.TeakRand rand, int wanted, bool anyType)
    {
        int n = Workers.Count;
        if (n == 0) return;
        // Capping attempts at 100 ends the loop even when fewer suitable candidates exist than
        // wanted.
        for (int attempts = 0, got = 0; attempts < 100 && got < wanted; attempts++)
        {
            int rnd = rand.Rand(n);
            // be careful not to hang if no free, suitable candidate exists
            for (int r = 0; r < 100; r++)
            {
                // Scans up to 100 consecutive slots from a random start, wrapping around. If none
                // fits, rnd stays at the start, the checks below reject it and the attempt is
                // spent.
                var c = Workers[(rnd + r) % n];
                if (c.Employer != WorkerType.Reserve) continue;
                if (!anyType && c.Type != WorkerType.Attendant) continue;
                rnd = (rnd + r) % n;
                break;
            }
            var w = Workers[rnd];
            if (w.Employer != WorkerType.Reserve) continue;
            if (!anyType && w.Type != WorkerType.Attendant) continue;
            w.Employer = WorkerType.Jobless;
            w.Salary   = w.OriginalSalary;   // they don't respect your kickback
            got++;
        }
    }

    internal static void Quit(World w, Player emp, Worker wk)
    {
        w.Events.Publish(new AdvisorMessage(emp, AdvisorMessage.Secretary, 2000 + wk.Type + wk.Sex * 100, wk.Name));
        w.Events.Publish(new WorkerQuit(emp, wk));
    }

    // Staff::CheckForWorkerShortage
    public void CheckShortage(World w)
    {
        var rand = new Core.TeakRand(Seed(w));
        NameRandom.SetSeed(Seed(w) + 7919);
        // Adds ten workers of a type whenever fewer than 40 free ones of that type (reserve or
        // applicant) have talent above 60.
        if (CountFreeTalented(WorkerType.Pilot) < 40)
            for (int i = 0; i < 10; i++)
            {
                var wk = new Worker { Type = WorkerType.Pilot };
                wk.Sex    = rand.Rand(100) > 20 ? 1 : 0;
                wk.Name   = RandomName(wk.Sex == 1);
                wk.Salary = (30 + rand.Rand(70)) * 100;
                // Talent follows salary: a salary of 5000 contributes 25 before the random part
                // and the added 20.
                wk.Talent = wk.Salary / 200 + rand.Rand(30) + 20;
                wk.Age    = 19 + rand.Rand(50);
                Finish(wk);
            }
        if (CountFreeTalented(WorkerType.Attendant) < 40)
            for (int i = 0; i < 10; i++)
            {
                var wk = new Worker { Type = WorkerType.Attendant };
                wk.Sex    = NameRandom.Rand(100) > 80 ? 1 : 0;
                wk.Name   = RandomName(wk.Sex == 1);
                wk.Salary = (30 + rand.Rand(50)) * 100;
                // For example, 4000 * 100 / 80 / 200 = 25.
                wk.Talent = wk.Salary * 100 / 80 / 200 + rand.Rand(30) + 20;   // integer division order matters
                wk.Age    = 19 + rand.Rand(40);
                Finish(wk);
            }
    }

    private void Finish(Worker wk)
    {
        wk.Comment        = "";
        wk.Employer       = WorkerType.Reserve;
        wk.Happiness      = 100;
        wk.WarnedToday    = false;
        wk.OriginalSalary = wk.Salary;
        Workers.Add(wk);
    }

    private int CountFreeTalented(int type)
    {
        int n = 0;
        foreach (var w in Workers)
            if ((w.Employer == WorkerType.Reserve || w.Employer == WorkerType.Jobless) && w.Type == type && w.Talent > 60) n++;
        return n;
    }

    // Name.c NameToString(sex): first + " " + last, trimmed.
    public string RandomName(bool male)
    {
        var pool = male ? MaleNames : FemaleNames;
        string first = pool.Count > 0 ? pool[NameRandom.Rand(pool.Count)] : "";
        string last  = LastNames.Count > 0 ? LastNames[NameRandom.Rand(LastNames.Count)] : "";
        // Empty pools give empty parts and Trim drops the stray space, so two empty pools yield an
        // empty name.
        return (first + " " + last).Trim();
    }

    /// <summary>Make a free worker of the given type available (deterministic per seed).</summary>
    public void EnsureAdvisor(World w, int type)
    {
        // Returns at once if an applicant of this type is already on offer. Otherwise up to 1000
        // random picks search for a reserve worker of the type, and the call may end without
        // finding one.
        foreach (var x in Workers) if (x.Employer == WorkerType.Jobless && x.Type == type) return;
        if (Workers.Count == 0) return;
        var rand = new Core.TeakRand(Seed(w));
        for (int tries = 0; tries < 1000; tries++)
        {
            var wk = Workers[rand.Rand(Workers.Count)];
            if (wk.Employer == WorkerType.Reserve && wk.Type == type)
            {
                wk.Employer = WorkerType.Jobless;
                wk.Salary   = wk.OriginalSalary;
                return;
            }
        }
    }

    // Staff::GetAvarageHappieness — average, truncated toward zero
    public int AverageHappiness(int player)
    {
        int sum = 0, n = 0;
        foreach (var w in Workers) if (w.Employer == player) { n++; sum += w.Happiness; }
        // Integer division truncates toward zero: a sum of -7 over 2 workers gives -3. A player
        // with no workers gets 100.
        return n > 0 ? sum / n : 100;
    }
    public int MinHappiness(int player)
    {
        int min = 999;
        foreach (var w in Workers) if (w.Employer == player && w.Happiness < min) min = w.Happiness;
        return min == 999 ? 100 : min;
    }
    public int MaxHappiness(int player)
    {
        int max = int.MinValue;
        foreach (var w in Workers) if (w.Employer == player && w.Happiness > max) max = w.Happiness;
        return max == int.MinValue ? 100 : max;
    }
    /// <summary>
    /// Takes ten points off the average when any worker is below zero.
    /// </summary>
    public int Mood(int player) => AverageHappiness(player) - (MinHappiness(player) < 0 ? 10 : 0);
    public void AddHappiness(int player, int value)
    {
        foreach (var w in Workers)
            if (w.Employer == player)
            {
                w.Happiness += value;
                if (w.Happiness < -100) w.Happiness = -100;
                if (w.Happiness > 100) w.Happiness = 100;
            }
    }

    // Staff::CompareWorker
    public int QualityRatio(int index)
    {
        // Counts same-type workers within 14 talent points: +1 for each paid more and -1 for each
        // paid the same or less. The worker itself counts, so a lone match gives -1.
        var me = Workers[index];
        int ratio = 0;
        foreach (var w in Workers)
            if (w.Type == me.Type && Math.Abs(w.Talent - me.Talent) < 15)
                ratio += w.Salary > me.Salary ? 1 : -1;
        return ratio;
    }

    public int IndexOf(Worker wk) => Workers.IndexOf(wk);
}
