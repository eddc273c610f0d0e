namespace OpenAT.Sim.Data;

using System.Collections.Generic;

/// <summary>
/// The staff tables the worker pool starts from: every person of the job market and
/// reserve, and the name lists for people made up later (FinanceData.Workers).
/// </summary>
public sealed class WorkerTables
{
    /// <summary>One person: the values WorkerPool.Init copies into a Worker.</summary>
    public sealed class Row
    {
        public string Name = "";
        public int Sex;             // 1 male, 0 female
        public int Type;            // below 10 advisor, 10 pilot, 11 attendant (Staff.WorkerType)
        public int Salary;
        public int Talent;
        public int Age;             // years
        public string Comment = "";
    }

    public readonly List<Row> Rows = new List<Row>();
    public readonly List<string> FemaleNames = new List<string>();
    public readonly List<string> MaleNames = new List<string>();
    public readonly List<string> LastNames = new List<string>();
}
