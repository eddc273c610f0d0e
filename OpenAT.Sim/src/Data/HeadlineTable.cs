namespace OpenAT.Sim.Data;

using System.Collections.Generic;
using OpenAT.Formats;

/// <summary>
/// One headline row: which paper shows this text and which story chain it
/// belongs to. Chain 0 rows are random filler.
/// </summary>
public sealed class HeadlineRow
{
    public int Paper;       // 1..3, 0 = none
    public int Chain;       // 0 = filler, else the story chain
    public string Text;
}

/// <summary>
/// The headline table: all rows plus the number of filler rows per paper.
/// </summary>
public sealed class HeadlineTable
{
    public readonly List<HeadlineRow> Rows = new List<HeadlineRow>();

    /// <summary>Number of chain-0 filler rows per paper.</summary>
    public readonly int[] FillerCount = new int[3];

    public void Load(CsvTable t)
    {
        Rows.Clear();
        // Reset so loading a second table does not add to the old counts.
        for (int i = 0; i < 3; i++) FillerCount[i] = 0;
        foreach (var c in t.Rows)
        {
            var row = new HeadlineRow
            {
                Paper = c.Length > 0 ? CsvTable.Atoi(c[0]) : 0,
                Chain = c.Length > 1 ? CsvTable.Atoi(c[1]) : 0,
                Text = c.Length > 2 ? c[2] : null,
            };
            // Out-of-range papers become 0 so the FillerCount index stays within 0..2.
            if (row.Paper < 0 || row.Paper > 3) row.Paper = 0;
            Rows.Add(row);
            if (row.Paper != 0 && row.Chain == 0) FillerCount[row.Paper - 1]++;
        }
    }
}
