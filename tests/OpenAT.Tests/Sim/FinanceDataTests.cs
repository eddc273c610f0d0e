/*
 * Writes a small game folder into a unique temp folder, which Dispose deletes. The folder holds
 * minimal city, plane type and route tables plus staff, names and headline tables and a broken
 * .pln. The test loads it with GameData.Load and checks the worker and headline tables that
 * FinanceData derives from it.
 */
using System.Text;
using OpenAT.Formats;
using OpenAT.Sim.Data;
using Xunit;

namespace OpenAT.Tests.Sim;

public sealed class FinanceDataTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "openat-install-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    private void Write(string rel, string text) => Write(rel, Encoding.Latin1.GetBytes(text));

    private void Write(string rel, byte[] bytes)
    {
        string path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    // The staff, names and headline tables come in as step 5 of GameData.Load; a .pln that does
    // not parse is skipped.
    [Fact]
    public void GameDataLoadReadsStaffNamesHeadlinesAndSkipsBadPln()
    {
        Write("data/city.csv", "h\n1;Alpha;R;1;ALP;AAA;-;0;0;p;0;100;0;0;0;0;1000;0\n2;Beta;R;1;BET;BBB;-;0;0;p;0;100;0;0;0;0;1000;0\n");
        Write("data/planetyp.csv", "h\n1;M;Jet;p;1;0;0;1970;30;40;10;70;120;800;5000;F;100;2;3;20000;2500;15000000;1.0;c\n");
        Write("data/routen.csv", "h\n1;Alpha;Beta;1000;1.0\n");
        // Anna's comment contains a ';' yet comes back whole, so the last column takes the rest of
        // the line. "short;1;10" has too few cells and is dropped.
        Write("data/staff.csv", "name;sex;type;salary;talent;age;comment\nAnna Berg;0;1;3500;60;31;Types fast; never late\nshort;1;10\nTom Weber;1;10;8000;85;41;\n");
        // The kind letter matches without regard to case (F goes to the female names), and kind x
        // lands in none of the three lists.
        Write("data/names.csv", "kind;name\nm;Peter\nF;Maria\nl;Becker\nx;Nobody\n");
        Write("data/headline.csv", "paper;chain;text\n1;0;a\n1;0;b\n3;0;c\n2;1;d\n");
        // Three bytes that don't parse as a plan, so MissionDesigns stays empty.
        Write("misc/pl48.pln", new byte[] { 1, 0, 0 });

        GameData data = GameData.Load(new GameInstall(_root));

        WorkerTables w = FinanceData.Workers(data);
        Assert.Equal(2, w.Rows.Count);                          // the short row is skipped
        Assert.Equal("Types fast; never late", w.Rows[0].Comment);
        Assert.Equal((1, 3500, 60, 31), (w.Rows[0].Type, w.Rows[0].Salary, w.Rows[0].Talent, w.Rows[0].Age));
        Assert.Equal(1, w.Rows[1].Sex);
        Assert.Equal(["Peter"], w.MaleNames);
        Assert.Equal(["Maria"], w.FemaleNames);
        Assert.Equal(["Becker"], w.LastNames);
        // Chain-0 lines per paper: paper 1 has two and paper 3 has one. Paper 2's only line has
        // chain 1, so it counts 0.
        Assert.Equal([2, 0, 1], FinanceData.Headlines(data).FillerCount);
        Assert.Empty(data.MissionDesigns);
    }
}
