/*
 * Staff orders a player gives: hiring from the job market, firing, salary steps, crew-to-plane
 * assignment and ending a strike. Each command derives from PlayerFinanceCommand. Check tests
 * indices, ownership and the player's strike state, and returns a CommandResult with a failure
 * code. Run changes the Worker or Player and does not test the index again. Hiring and firing
 * clear the plane assignment and re-lay the whole crew mapping. Assignment re-lays only the
 * overflow. Strike endings share the player's StrikeEndType and StrikeEndCountdown fields.
 */
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Finance;

namespace OpenAT.Sim.Staff
{
    /// <summary>Hire an applicant: idle employment, the crew mapping re-laid.</summary>
    public sealed class HireWorkerCommand : PlayerFinanceCommand
    {
        public readonly int Worker;

        public HireWorkerCommand(int player, int worker, bool byPhone = false) : base(player, byPhone)
        {
            Worker = worker;
        }

        protected override CommandResult Check(World w, Player p)
        {
            // Only hiring and firing refuse phone orders. The other commands here never pass a
            // phone flag to the base.
            if (ByPhone) return CommandResult.Fail("by-phone");
            if (Worker < 0 || Worker >= w.Workers.Count) return CommandResult.Fail("bad-worker");
            // Only someone on the job market can be hired. Reserve workers and other players'
            // staff fail with "not-applicant".
            if (w.Workers[Worker].Employer != WorkerType.Jobless) return CommandResult.Fail("not-applicant");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            Worker wk = w.Workers[Worker];
            // The player's index 0-3 makes IsEmployed true.
            wk.Employer = p.Index;
            // A new hire starts with no planned aircraft.
            wk.PlaneId = -1;
            // The crew mapping is re-laid because the staff list changed.
            p.MapWorkers(true);
        }
    }

    /// <summary>Fire an employee: back to the job market, no settlement.</summary>
    public sealed class FireWorkerCommand : PlayerFinanceCommand
    {
        public readonly int Worker;

        public FireWorkerCommand(int player, int worker, bool byPhone = false) : base(player, byPhone)
        {
            Worker = worker;
        }

        protected override CommandResult Check(World w, Player p)
        {
            if (ByPhone) return CommandResult.Fail("by-phone");
            if (Worker < 0 || Worker >= w.Workers.Count) return CommandResult.Fail("bad-worker");
            // A player can fire only their own employee.
            if (w.Workers[Worker].Employer != p.Index) return CommandResult.Fail("not-employee");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            Worker wk = w.Workers[Worker];
            // Salary, happiness and talent stay as they were, so the worker goes back to the
            // market with them.
            wk.Employer = WorkerType.Jobless;
            // The plane assignment is dropped before the mapping is re-laid, so the former
            // employee takes no plane with them.
            wk.PlaneId = -1;
            p.MapWorkers(true);
        }
    }

    /// <summary>One crew member's salary steps by one.</summary>
    public sealed class ChangeSalaryCommand : PlayerFinanceCommand
    {
        public readonly int Worker;
        public readonly bool Raise;

        public ChangeSalaryCommand(int player, int worker, bool raise) : base(player)
        {
            Worker = worker;
            Raise = raise;
        }

        protected override CommandResult Check(World w, Player p)
        {
            if (Worker < 0 || Worker >= w.Workers.Count) return CommandResult.Fail("bad-worker");
            if (w.Workers[Worker].Employer != p.Index) return CommandResult.Fail("not-employee");
            return CommandResult.Success;
        }

        /// <summary>
        /// Unlike the block raise, one worker's raise does not touch StrikePlanned or morale.
        /// </summary>
        protected override void Run(World w, Player p) => p.ChangeSalary(w.Workers[Worker], Raise);
    }

    /// <summary>Whole salary blocks, the Finances office's one command.</summary>
    public sealed class ChangeAllSalariesCommand : PlayerFinanceCommand
    {
        public readonly bool Raise;

        public ChangeAllSalariesCommand(int player, bool raise) : base(player)
        {
            Raise = raise;
        }

        /// <summary>
        /// There is no condition, so this succeeds during a strike or with no employees at all.
        /// </summary>
        protected override CommandResult Check(World w, Player p) => CommandResult.Success;

        protected override void Run(World w, Player p)
        {
            p.ChangeAllSalaries(Raise);
            // a raise drops a planned strike and lifts morale
            if (Raise)
            {
                // A salary cut leaves StrikePlanned as it is.
                p.StrikePlanned = false;
                p.PumpMorale();
            }
        }
    }

    /// <summary>A worker's planned aircraft; -1 stops the flying.</summary>
    public sealed class AssignWorkerCommand : PlayerFinanceCommand
    {
        public readonly int Worker;
        public readonly int PlaneId;

        public AssignWorkerCommand(int player, int worker, int planeId) : base(player)
        {
            Worker = worker;
            PlaneId = planeId;
        }

        protected override CommandResult Check(World w, Player p)
        {
            if (Worker < 0 || Worker >= w.Workers.Count) return CommandResult.Fail("bad-worker");
            Worker wk = w.Workers[Worker];
            if (wk.Employer != p.Index) return CommandResult.Fail("not-employee");
            // Only pilots and attendants fly. Advisors fail with "not-crew".
            if (!wk.IsPilot && !wk.IsAttendant) return CommandResult.Fail("not-crew");

            // -1 unassigns the worker and skips the plane lookup.
            if (PlaneId != -1)
            {
                bool found = false;
                // This searches the player's own fleet, so an id from another player's plane fails
                // as "bad-plane".
                foreach (var plane in w.OperationsBridge.Planes(w, p))
                    if (plane.Id == PlaneId) { found = true; break; }
                if (!found) return CommandResult.Fail("bad-plane");
            }
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            w.Workers[Worker].PlaneId = PlaneId;
            // Only the overflow mapping is recomputed, not the full MapWorkers that hire and fire
            // use.
            p.MapWorkerOverflow(true);
        }
    }

    /// <summary>Ends a strike with one of the three end options.</summary>
    public sealed class EndStrikeCommand : PlayerFinanceCommand
    {
        /// <summary>
        /// These are the StrikeEndType codes. 0 means no ending is pending, and
        /// StrikeEndNotifiedCommand resets the type to that value.
        /// </summary>
        private const int EndByThreat = 1, EndByRaise = 2, EndByBribe = 3;

        public readonly StrikeEndOption Option;

        public EndStrikeCommand(int player, StrikeEndOption option) : base(player)
        {
            Option = option;
        }

        /// <summary>
        /// The drunk can be bribed while a strike runs that is not already
        /// ending by a bribe.
        /// </summary>
        public static bool DrinkerCanEnd(Player p) =>
            p.TrinkerTrust && p.StrikeHours > 0 && (p.StrikeEndCountdown <= 0 || p.StrikeEndType != EndByBribe);

        /// <summary>
        /// Starts the bribed drunk's countdown to the strike's end.
        /// </summary>
        public static void DrinkerStarts(Player p)
        {
            // A bribe counts down from ten, a threat from four and a raise from two.
            p.StrikeEndCountdown = 10;
            p.StrikeEndType = EndByBribe;
        }

        protected override CommandResult Check(World w, Player p)
        {
            // The bribe has its own rules. Without trust it fails "no-trust". With trust, it fails
            // "no-strike" if no strike is running or a bribe countdown is already going. A bribe
            // can replace a threat or raise countdown that is running: StrikeHours 5, countdown 3,
            // type 1 passes, and the countdown restarts at 10 with type 3.
            if (Option == StrikeEndOption.BribeDrunk)
                return p.TrinkerTrust ? (DrinkerCanEnd(p) ? CommandResult.Success : CommandResult.Fail("no-strike"))
                    : CommandResult.Fail("no-trust");
            // A threat or raise needs a running strike and no countdown of any kind.
            if (p.StrikeHours <= 0 || p.StrikeEndCountdown != 0) return CommandResult.Fail("no-strike");
            return CommandResult.Success;
        }

        protected override void Run(World w, Player p)
        {
            switch (Option)
            {
                case StrikeEndOption.RaiseSalaries:
                    // StrikeNotified is reset so that StrikeEndNotifiedCommand, which needs it
                    // false, can announce the end later.
                    p.StrikeNotified = false;
                    p.StrikeEndType = EndByRaise; p.StrikeEndCountdown = 2;
                    // This is the same as a block raise, except that StrikePlanned is not cleared.
                    p.ChangeAllSalaries(true);
                    p.PumpMorale();
                    break;
                case StrikeEndOption.Threaten:
                    p.StrikeNotified = false;
                    p.StrikeEndType = EndByThreat; p.StrikeEndCountdown = 4;
                    // -20 is applied with the player's index, unlike the raise, which pumps
                    // morale.
                    w.Workers.AddHappiness(p.Index, -20);
                    break;
                case StrikeEndOption.BribeDrunk:
                    // Unlike the other two options, the bribe leaves StrikeNotified as it was.
                    DrinkerStarts(p);
                    break;
            }
        }
    }
}
