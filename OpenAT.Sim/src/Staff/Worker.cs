using OpenAT.Sim.Core;
using System;

namespace OpenAT.Sim.Staff
{
    /// <summary>
    /// Worker type and employer codes: types below 10 are advisors, 10 pilot,
    /// 11 attendant; next to the player numbers 0-3, employer 100 is the
    /// reserve and 101 the job market.
    /// </summary>
    public static class WorkerType
    {
        public const int Pilot = 10, Attendant = 11, Reserve = 100, Jobless = 101;

        /// <summary>
        /// Advisor types are all below the pilot code 10.
        /// </summary>
        public static bool IsAdvisor(int type) => type < Pilot;
    }

    /// <summary>
    /// One employed, reserve or applicant person.
    /// </summary>
    public sealed class Worker
    {
        public string Name;
        public int Sex;
        public int Type;                   // below 10 advisor, 10 pilot, 11 attendant
        /// <summary>
        /// A new worker defaults to the reserve, not the job market.
        /// </summary>
        public int Employer = WorkerType.Reserve;         // 0-3 player, 100 reserve, 101 applicant
        public int Salary;
        public int OriginalSalary;         // salary at application
        public int Happiness = 100;
        public int Talent;
        public int Age;                    // years
        public string Comment;
        public int PlaneId = -1;           // assigned plane id

        /// <summary>Whether the personnel advisor already named this worker today.</summary>
        public bool WarnedToday;

        public bool IsPilot => Type == WorkerType.Pilot;
        public bool IsAttendant => Type == WorkerType.Attendant;
        public bool IsAdvisor => WorkerType.IsAdvisor(Type);
        /// <summary>
        /// Reserve 100 and job market 101 are outside 0-3, so they are not employed.
        /// </summary>
        public bool IsEmployed => Employer >= 0 && Employer <= 3;

        /// <summary>Name, type, talent, salary and employer, for debugging.</summary>
        public override string ToString() => $"{Name} t{Type} talent {Talent} salary {Salary} emp {Employer}";
    }

    /// <summary>
    /// A worker left the player's company.
    /// </summary>
    public sealed class WorkerQuit : ISimEvent
    {
        public readonly Player Player;
        public readonly Worker Worker;

        public WorkerQuit(Player p, Worker w)
        {
            Player = p;
            Worker = w;
        }
    }
}
