using System;
using System.Collections.Generic;
using OpenAT.Formats;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Tutorial;

namespace OpenAT.Sim.Hall
{
    /// <summary>A brick of data/brick.csv. Triggered is 90 where the frame list carries ':'
    /// wait times; frame i then shows for WaitTimes[i].</summary>
    public sealed class BrickDef
    {
        public int Id;
        public string Description;
        public int NonTrans, Triggered, Layer, AnimSpeed, FloorOffset, BaseX, BaseY, GridX, GridY, MinY, MaxY, ObstacleType, WaitSum, Width, Height;
        public string[] Frames = Array.Empty<string>();
        public int[] WaitTimes = Array.Empty<int>();
        /// <summary>Brick ids 2000..2999 are runes.</summary>
        public bool IsRune => Id >= 2000 && Id < 3000;

        /// <summary>Picks the frame for <see cref="AnimSpeed"/> and an optional phase:
        /// AnimSpeed 0 shows the phase's still (frame 0 for no phase or a phase >= 100);
        /// AnimSpeed > 0 cycles at that period, a phase >= 100 starting the loop at frame
        /// (phase - 100); triggered bricks (90) with wait times step through their frames by
        /// those times.</summary>
        public int LoopFrame(long ticker, int phase = -1)
        {
            // A brick with no frames always reports frame 0.
            int n = Frames.Length;
            if (n == 0) return 0;
            if (AnimSpeed == 0)
                return phase < 0 || phase >= 100 ? 0 : Math.Min(phase, n - 1);
            int idx = phase;
            if (Triggered == 0)
            {
                // With phase -1 the loop runs from frame 0; e.g. AnimSpeed 5, 4 frames, ticker 27
                // gives (27/5)%4 = 1.
                if (phase == -1) idx = (int)((ticker / AnimSpeed) % n);
                else if (phase >= 100) idx = (int)((phase - 100 + (ticker / AnimSpeed)) % n);
            }
            if (Triggered == 90 && WaitSum > 0)
            {
                // The ticker is scaled by AnimSpeed and wrapped by the sum of the wait times;
                // frame i covers a run of WaitTimes[i] steps.
                long rest = (ticker / AnimSpeed) % WaitSum;
                for (int i = 0; i < n; i++)
                {
                    rest -= WaitTimes[i];
                    // A remainder of 0 selects frame 0, since the first subtraction already
                    // goes below zero.
                    if (rest < 0) { idx = i; break; }
                }
            }
            // An index left negative by the earlier branches falls back to frame 0; the modulo
            // keeps any phase inside the frame list.
            if (idx < 0) idx = 0;
            return idx % n;
        }
    }

    /// <summary>One data/clan.csv person type with 14 animation slots (see the slot
    /// constants). Each slot carries three frame lists: body, shadow and skeleton.</summary>
    public sealed class ClanDef
    {
        public const int Slots = 14, Walk = 0, Gimmick = 4, Wave = 5, SitN = 6, SitS = 7, Stand = 8, WaitGimmick = 9, Run = 10;
        public int Slot, Record, Type, Group, UpdateNow, Wkeit, WalkSpeed, Faktor, HasSuitcase;
        public int GimmickArt1, GimmickArt2;
        public int OffsetX, OffsetY, GimmickOffsetX, GimmickOffsetY, ShadowOffsetX, ShadowOffsetY, SkelettOffsetX, SkelettOffsetY;
        public string Palette, Comment;
        public readonly string[][] Phases = new string[Slots][];
        public readonly string[][] Shadows = new string[Slots][];
        public readonly string[][] Skeleton = new string[Slots][];
        /// <summary>
        /// Set by HallData.LoadClans from the group.
        /// </summary>
        public int FloorOffset;   //-15 for group 70

        public int FrameCount(int slot) => Phases[slot]?.Length ?? 0;
        public bool IsPlayer => ClanType.IsPlayer(Type);
    }

    /// <summary>A hall segment file from <c>misc/</c>: its brick records.</summary>
    public sealed class SegmentFile
    {
        public struct Record { public int BrickId, X, Y; public byte Par; public bool Used; }
        public readonly List<Record> Records = new List<Record>();
        public string Name;

        /// <summary>Int count, count records {int Id+268435456, X, Y, byte par}, then a cut count
        /// and one flag per record; records past the cut count or with a non-zero flag are
        /// marked used.</summary>
        public static SegmentFile Parse(byte[] d, string name)
        {
            var f = new SegmentFile { Name = name };
            // The count is at offset 0 and the records start at offset 8, so four bytes in between
            // are skipped.
            int count = BitConverter.ToInt32(d, 0), p = 8;
            var recs = new Record[count];
            for (int i = 0; i < count; i++)
            {
                // Each record is 13 bytes: three ints and one byte; the stored id carries a
                // 0x10000000 bias that is removed here.
                recs[i] = new Record { BrickId = BitConverter.ToInt32(d, p) - 0x10000000, X = BitConverter.ToInt32(d, p + 4), Y = BitConverter.ToInt32(d, p + 8), Par = d[p + 12] };
                p += 13;
            }
            // Four bytes after the records are skipped before the cut count.
            p += 4;
            // A file too short to hold the cut count gets cut 0, which marks every record as used.
            int cut = p + 8 <= d.Length ? BitConverter.ToInt32(d, p) : 0;
            p += 8;
            for (int i = 0; i < count; i++)
            {
                // A flag that lies past the end of the data also counts as used.
                bool used = i >= cut || p + 4 * i + 4 > d.Length || BitConverter.ToUInt32(d, p + 4 * i) != 0;
                recs[i].Used = used;
                f.Records.Add(recs[i]);
            }
            return f;
        }
    }

    /// <summary>The hall's static tables (data/brick.csv, data/clan.csv, the gli/glbrick
    /// atlas sizes, the segment files) loaded from a game install.</summary>
    public sealed class HallData
    {
        public const int FreeGameMap = 7, MaxClans = 90;
        public static readonly string[] SegmentNames = { "Left", "Check", "Ofice", "Entry", "Shops", "Cafe", "Secur", "Suit", "WaitZ", "Right" };

        private readonly Func<string, byte[]> _readMisc;
        public readonly Dictionary<int, BrickDef> Bricks = new Dictionary<int, BrickDef>();
        public readonly ClanDef[] Clans = new ClanDef[MaxClans];
        private readonly Dictionary<string, SegmentFile> _segments = new Dictionary<string, SegmentFile>(StringComparer.OrdinalIgnoreCase);

        public HallData(Func<string, byte[]> readMisc) => _readMisc = readMisc;

        public static HallData Load(GameInstall install, int season = 0)
        {
            // A missing misc file yields null, which Segment treats as "try the next lower
            // difficulty".
            var d = new HallData(n => { string p = install.Find("misc/" + n); return p != null ? System.IO.File.ReadAllBytes(p) : null; });
            d.LoadBricks(CsvTable.Parse(install.ReadAllBytes("data/brick.csv"), true, true));
            d.LoadClans(CsvTable.Parse(install.ReadAllBytes("data/clan.csv"), true, true));
            // A season without its own atlas falls back to season 0's atlas; with neither, bricks
            // keep width and height 0.
            string glb = install.Find("gli/glbrick" + season + ".gli") ?? install.Find("gli/glbrick0.gli");
            if (glb != null)
            {
                GliLibrary lib = GliLibrary.Load(glb);
                d.ApplySizes(name => { GliLibrary.Entry e = lib.GetEntry(name); return e != null ? (e.Width, e.Height) : (0, 0); });
            }
            return d;
        }

        public BrickDef Brick(int id) => Bricks.TryGetValue(id, out var b) ? b : null;

        /// <summary>brick.csv: id; description; a skipped column; non-transparent flag;
        /// triggered flag; layer; anim speed; floor offset; base x,y; grid x,y; min y, max y;
        /// obstacle type; then the frame names, each optionally with a ':' wait time, which
        /// makes the brick triggered.</summary>
        public void LoadBricks(CsvTable t)
        {
            for (int r = 0; r < t.Rows.Count; r++)
            {
                var c = t.Rows[r];
                // Rows with fewer than 15 cells are skipped, since the fixed columns run up to
                // index 14.
                if (c.Length < 15) continue;
                var b = new BrickDef
                {
                    Id = CsvTable.Atoi(c[0]), Description = c[1],
                    NonTrans = CsvTable.Atoi(c[3]), Triggered = CsvTable.Atoi(c[4]), Layer = CsvTable.Atoi(c[5]),
                    AnimSpeed = CsvTable.Atoi(c[6]), FloorOffset = CsvTable.Atoi(c[7]),
                    BaseX = CsvTable.Atoi(c[8]), BaseY = CsvTable.Atoi(c[9]), GridX = CsvTable.Atoi(c[10]), GridY = CsvTable.Atoi(c[11]),
                    MinY = CsvTable.Atoi(c[12]), MaxY = CsvTable.Atoi(c[13]), ObstacleType = CsvTable.Atoi(c[14]),
                };
                // The frame list is read from the raw line rather than from cells, so spaces
                // between frame names survive.
                string spec = CsvTable.RestOfLine(t.Lines[r], 15);
                var frames = new List<string>();
                var times = new List<int>();
                foreach (string tok in spec.Split(' '))
                {
                    string name = tok.Trim('"', ';', '\b');
                    if (name.Length == 0) continue;
                    int colon = name.IndexOf(':');
                    // A wait time forces Triggered to 90, which LoopFrame treats as a triggered
                    // brick.
                    if (colon >= 0) { b.Triggered = 90; times.Add(CsvTable.Atoi(name.Substring(colon + 1))); name = name.Substring(0, colon); }
                    else times.Add(1);
                    frames.Add(name);
                }
                b.Frames = frames.ToArray();
                b.WaitTimes = times.ToArray();
                foreach (int w in b.WaitTimes) b.WaitSum += w;
                // A repeated id overwrites the earlier row.
                Bricks[b.Id] = b;
            }
        }

        /// <summary>Stamps each brick's frame 0 pixel size from its atlas entry.</summary>
        public void ApplySizes(Func<string, (int W, int H)> size)
        {
            foreach (var b in Bricks.Values)
                if (b.Frames.Length > 0) { var s = size(b.Frames[0]); b.Width = s.W; b.Height = s.H; }
        }

        /// <summary>clan.csv: three rows per person type (body, shadow, skeleton); person type k
        /// goes to slot 89 - k.</summary>
        public void LoadClans(CsvTable t)
        {
            int n = t.Rows.Count / 3;
            // At most 89 types load, into slots 89 down to 1, so slot 0 stays null; leftover rows
            // beyond a multiple of three are ignored.
            for (int k = 0; k < n && k < MaxClans - 1; k++)
            {
                var body = t.Rows[3 * k]; var shadow = t.Rows[3 * k + 1]; var skel = t.Rows[3 * k + 2];
                var d = new ClanDef
                {
                    Record = k, Slot = (MaxClans - 1) - k,
                    Type = CsvTable.Atoi(Cell(body, 0)), Group = CsvTable.Atoi(Cell(body, 1)), Comment = Cell(body, 2),
                    UpdateNow = CsvTable.Atoi(Cell(body, 3)), Wkeit = CsvTable.Atoi(Cell(body, 4)) & 0xff, WalkSpeed = CsvTable.Atoi(Cell(body, 5)),
                    Faktor = Math.Max(1, CsvTable.Atoi(Cell(body, 6))), HasSuitcase = CsvTable.Atoi(Cell(body, 7)),
                    GimmickArt1 = CsvTable.Atoi(Cell(body, 8)), GimmickArt2 = CsvTable.Atoi(Cell(body, 9)),
                    OffsetX = CsvTable.Atoi(Cell(body, 10)), OffsetY = CsvTable.Atoi(Cell(body, 11)), Palette = Cell(body, 12),
                    GimmickOffsetX = CsvTable.Atoi(Cell(shadow, 8)), GimmickOffsetY = CsvTable.Atoi(Cell(shadow, 9)),
                    ShadowOffsetX = CsvTable.Atoi(Cell(shadow, 10)), ShadowOffsetY = CsvTable.Atoi(Cell(shadow, 11)),
                    SkelettOffsetX = CsvTable.Atoi(Cell(skel, 10)), SkelettOffsetY = CsvTable.Atoi(Cell(skel, 11)),
                };
                d.FloorOffset = d.Group == 70 ? -15 : 0;
                ReadPhaseLists(body, d.Phases);
                ReadPhaseLists(shadow, d.Shadows);
                ReadPhaseLists(skel, d.Skeleton);
                Clans[d.Slot] = d;
            }
        }

        private static string Cell(string[] row, int i) => CsvTable.Cell(row, i);

        private static void ReadPhaseLists(string[] row, string[][] dst)
        {
            // Lists start at cell 13: lists 0..7 skip one cell before each spec, and all except
            // list 12 have a count cell after it.
            int i = 13;
            for (int c = 0; c < 14; c++)
            {
                string spec; int count;
                // List 12 has no count and is split on spaces instead of expanded.
                if (c == 12) { spec = Cell(row, i++); count = -1; }
                else
                {
                    if (c < 8) i++;
                    spec = Cell(row, i++);
                    count = CsvTable.Atoi(Cell(row, i++));
                }
                int slot = c < 4 ? c : c < 8 ? 10 + (c - 4) : c - 4;   //Lists 0-3 to slots 0-3, 4-7 to 10-13, 8-13 to 4-9
                dst[slot] = Expand(spec, count);
            }
        }

        private static string[] Expand(string spec, int count)
        {
            if (string.IsNullOrEmpty(spec)) return Array.Empty<string>();
            if (count == -1) return spec.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return HLinePool.ExpandSequence(spec.Trim(), Math.Max(0, count)).ToArray();
        }

        /// <summary>Reads the segment file of a hall part from <c>misc/</c>, falling back to lower
        /// difficulties until one exists (a negative difficulty starts at
        /// <see cref="FreeGameMap"/>); loaded files are cached.</summary>
        public SegmentFile Segment(int hall, int difficulty, int level)
        {
            for (int dif = difficulty < 0 ? FreeGameMap : difficulty; dif >= 0; dif--)
            {
                // The file name is the segment name, then difficulty times 100 plus the level in
                // three digits; e.g. Check, difficulty 2, level 5 gives Check205.dat.
                string name = SegmentNames[hall] + (100 * dif + level).ToString("000") + ".dat";
                // Files are cached under the name actually found, so a fallback is looked up again
                // for each higher difficulty that is missing.
                if (_segments.TryGetValue(name, out var f)) return f;
                byte[] d = _readMisc(name);
                if (d != null) { f = SegmentFile.Parse(d, name); _segments[name] = f; return f; }
            }
            return null;
        }
    }
}
