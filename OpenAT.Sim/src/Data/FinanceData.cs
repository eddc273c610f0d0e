namespace OpenAT.Sim.Data;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OpenAT.Formats;

/// <summary>
/// Step 5 of GameData.Load: the newspaper headlines and the staff tables, kept per GameData.
/// Each file is optional; a missing one leaves its table empty.
/// <code>
///   data/headline.csv   paper;chain;text          (HeadlineTable.Load: paper 1-3, chain 0 = filler)
///   data/staff.csv      name;sex;type;salary;talent;age;comment
///                       sex 1 male, 0 female; type below 10 advisor, 10 pilot, 11 attendant;
///                       the comment is the rest of the line
///   data/names.csv      kind;name                 kind m = male first name, f = female first
///                                                 name, l = last name
/// </code>
/// Every file starts with a line of column names.
/// </summary>
public static class FinanceData
{
    public const string HeadlineFile = "data/headline.csv";
    public const string StaffFile = "data/staff.csv";
    public const string NamesFile = "data/names.csv";

    sealed class Tables
    {
        public readonly HeadlineTable Headlines = new HeadlineTable();
        public readonly WorkerTables Workers = new WorkerTables();
    }

    // GameData has no fields for these tables, so they are attached to the GameData instance.
    static readonly ConditionalWeakTable<GameData, Tables> ByData = new ConditionalWeakTable<GameData, Tables>();

    public static void Load(GameData data, GameInstall install)
    {
        var t = new Tables();
        if (install.Exists(HeadlineFile))
            t.Headlines.Load(CsvTable.Parse(install.ReadAllBytes(HeadlineFile), true, true));
        if (install.Exists(StaffFile))
            LoadStaff(t.Workers, CsvTable.Parse(install.ReadAllBytes(StaffFile), true, true));
        if (install.Exists(NamesFile))
            LoadNames(t.Workers, CsvTable.Parse(install.ReadAllBytes(NamesFile), true, true));
        ByData.AddOrUpdate(data, t);
    }

    /// <summary>The headline table of this game data (empty when none was loaded).</summary>
    public static HeadlineTable Headlines(GameData data) => Of(data).Headlines;

    /// <summary>The staff tables of this game data (empty when none were loaded).</summary>
    public static WorkerTables Workers(GameData data) => Of(data).Workers;

    static Tables Of(GameData data) => ByData.GetValue(data, _ => new Tables());

    static void LoadStaff(WorkerTables w, CsvTable t)
    {
        for (int i = 0; i < t.Rows.Count; i++)
        {
            var c = t.Rows[i];
            // Rows without the six value columns are skipped.
            if (c.Length < 6) continue;
            w.Rows.Add(new WorkerTables.Row
            {
                Name = c[0].Trim(),
                Sex = CsvTable.Atoi(c[1]),
                Type = CsvTable.Atoi(c[2]),
                Salary = CsvTable.Atoi(c[3]),
                Talent = CsvTable.Atoi(c[4]),
                Age = CsvTable.Atoi(c[5]),
                Comment = CsvTable.RestOfLine(t.Lines[i], 6).Trim(),
            });
        }
    }

    static void LoadNames(WorkerTables w, CsvTable t)
    {
        foreach (var c in t.Rows)
        {
            if (c.Length < 2) continue;
            string name = c[1].Trim();
            if (name.Length == 0) continue;
            List<string> list = c[0].Trim().ToLowerInvariant() switch
            {
                "m" => w.MaleNames,
                "f" => w.FemaleNames,
                "l" => w.LastNames,
                _ => null,
            };
            list?.Add(name);
        }
    }
}
