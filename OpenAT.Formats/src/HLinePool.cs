using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenAT.Formats;

/// <summary>
/// A pool of packed per-row pixel runs. An image is a list of rows; each
/// row has a count of runs `(x, length, data)`. Up to four pixels are
/// stored in the run word itself. Longer runs point into a pool: selector
/// 0 is this file's own pool, 1 and 2 are the pools of the two attached
/// base libraries.
///
/// ```
///   file  := poolSize poolCapacity bytesReal bytesCompressed
///            bytesAdministration linesInPool linesRepeated
///            entries  pool[poolSize]  palette[256]
///   entry := u64 id  i32 width  i32 height
///            runs(count, capacity, run*)  rowRuns(count, capacity, u8*)
///   run   := u8 x  u8 length  u32 data
/// ```
/// </summary>
public sealed class HLinePool
{
    public const int RefOwn = 0;
    public const int RefBase1 = 1;
    public const int RefBase2 = 2;
    public const int MaxInlineRun = 4;

    // Seven header ints before the entry table.
    const int HeaderInts = 7;
    const int RunBytes = 6;      // u8 x, u8 length, u32 data
    const int PaletteBytes = 512;

    public string? SourceName { get; }
    public HLinePool? Base1 { get; }
    public HLinePool? Base2 { get; }
    public int PoolSize { get; private set; }
    public int PoolCapacity { get; private set; }
    public int BytesReal { get; private set; }
    public int BytesCompressed { get; private set; }
    public int BytesAdministration { get; private set; }
    public int LinesInPool { get; private set; }
    public int LinesRepeated { get; private set; }
    public byte[] Pool { get; private set; } = Array.Empty<byte>();
    public ushort[] Palette { get; } = new ushort[256];

    public sealed class Entry
    {
        public ulong Id;
        public string Name = "";
        public int Width;
        public int Height;
        public byte[] RunsPerRow = Array.Empty<byte>();   // count of runs in each row
        public Run[] Runs = Array.Empty<Run>();           // the runs of all rows,
                                                          // one row after the other
        public int Index;
    }

    public readonly struct Run
    {
        public readonly byte X;
        public readonly byte Length;
        public readonly uint Data;

        public Run(byte x, byte length, uint data)
        {
            X = x;
            Length = length;
            Data = data;
        }

        /// <summary>
        /// A length of 0 also counts as inline. An inline run keeps its pixels in Data, lowest byte
        /// first.
        /// </summary>
        public bool IsInline => Length <= MaxInlineRun;
        /// <summary>
        /// The top four bits select the pool and the low 28 bits give the offset. For example,
        /// 0x1000_0010 is pool 1, offset 16.
        /// </summary>
        public int PoolSelector => (int)(Data >> 28);
        public int PoolOffset => (int)(Data & 0x0FFF_FFFF);
    }

    readonly List<Entry> _entries = new();
    readonly Dictionary<ulong, Entry> _byId = new();

    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// The base pools must be loaded before this one. They are read only when a run selects pool 1
    /// or 2.
    /// </summary>
    public HLinePool(byte[] data, string? sourceName = null,
        HLinePool? base1 = null, HLinePool? base2 = null)
    {
        SourceName = sourceName;
        Base1 = base1;
        Base2 = base2;
        Parse(data ?? throw new ArgumentNullException(nameof(data)));
    }

    /// <summary>
    /// SourceName holds only the file name, and it appears in error messages.
    /// </summary>
    public static HLinePool Load(string path, HLinePool? base1 = null, HLinePool? base2 = null)
        => new(File.ReadAllBytes(path), Path.GetFileName(path), base1, base2);

    void Parse(byte[] data)
    {
        // The minimum is the seven header ints (28 bytes) plus the entry table's count and
        // capacity (8 bytes), so 36 bytes.
        if (data.Length < HeaderInts * 4 + 8)
            throw new InvalidDataException("HLine pool too small: " + SourceName);

        var r = new Reader(data, SourceName);
        PoolSize = r.I32();
        PoolCapacity = r.I32();
        BytesReal = r.I32();
        BytesCompressed = r.I32();
        BytesAdministration = r.I32();
        LinesInPool = r.I32();
        LinesRepeated = r.I32();
        if (PoolSize < 0)
            throw new InvalidDataException("HLine pool: negative pool size: " + SourceName);

        // Each entry takes at least 32 bytes: id 8, width and height 8, and two count/capacity
        // pairs 16. Checking the count against that rejects impossible counts before anything is
        // allocated.
        int n = r.ArrayCount(32);
        for (int i = 0; i < n; i++)
        {
            var e = new Entry { Index = i };
            e.Id = r.U64();
            e.Name = NameFromId(e.Id);
            e.Width = r.I32();
            e.Height = r.I32();

            int runCount = r.ArrayCount(RunBytes);
            var runs = new Run[runCount];
            for (int k = 0; k < runCount; k++)
            {
                byte x = r.U8();
                byte len = r.U8();
                runs[k] = new Run(x, len, r.U32());
            }
            int rowN = r.ArrayCount(1);
            e.RunsPerRow = r.Bytes(rowN);
            e.Runs = runs;

            if (e.Width < 0 || e.Height < 0)
                throw new InvalidDataException("HLine pool: negative size: " + SourceName);
            _entries.Add(e);
            // With a duplicate id, both entries stay in Entries, but lookup by id finds only the
            // later one.
            _byId[e.Id] = e;
        }

        // If the file ends early, Pool is shorter than PoolSize. PoolSize keeps the header value.
        Pool = r.Bytes(Math.Min(PoolSize, r.Remaining));
        // The palette is read only when 512 bytes follow the pool, as little-endian u16 values.
        // Otherwise it stays all zero.
        if (r.Remaining >= PaletteBytes)
        {
            for (int i = 0; i < 256; ++i)
                Palette[i] = (ushort)(data[r.Pos + 2 * i] | (data[r.Pos + 2 * i + 1] << 8));
        }
    }

    /// <summary>A name is packed one byte per character, up to eight,
    /// the first character in the lowest byte.</summary>
    public static ulong IdFromName(string name)
    {
        // Only the low byte of each character is kept, and only the first eight characters.
        // "ABCDEFGHX" and "ABCDEFGH" share an id, and "AB" gives 0x4241.
        ulong id = 0;
        for (int i = 0; i < name.Length && i < 8; i++)
            id |= (ulong)(byte)name[i] << (8 * i);
        return id;
    }

    public static string NameFromId(ulong id)
    {
        var sb = new StringBuilder(8);
        for (int i = 0; i < 8; i++)
        {
            char c = (char)((id >> (8 * i)) & 0xFF);
            // A zero byte ends the name, so a name containing '\0' does not come back whole.
            if (c == 0)
                break;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Starting from the first name, each next name has its last
    /// character incremented, with a carry into the previous position
    /// past '9' - "bd16a-01", "-02", ...
    /// </summary>
    public static List<string> ExpandSequence(string first, int count)
    {
        // A count of zero or less gives an empty list; the Math.Max keeps the capacity from going
        // negative.
        var names = new List<string>(Math.Max(0, count));
        if (string.IsNullOrEmpty(first))
            return names;
        var chars = first.ToCharArray();
        int last = chars.Length - 1;
        for (int i = 0; i < count; i++)
        {
            names.Add(new string(chars));
            chars[last]++;
            // The carry moves one position only. "x-09" is followed by "x-10", but a '9' in the
            // previous position is not carried further.
            if (chars[last] > '9' && last > 0)
            {
                chars[last] = '0';
                chars[last - 1]++;
            }
        }
        return names;
    }

    public bool Contains(string name) => _byId.ContainsKey(IdFromName(name));

    public Entry? Find(ulong id) => _byId.TryGetValue(id, out var e) ? e : null;

    public Entry? Find(string name) => Find(IdFromName(name));

    byte[]? PoolFor(int selector) => selector switch
    {
        RefOwn => Pool,
        RefBase1 => Base1?.Pool,
        RefBase2 => Base2?.Pool,
        _ => null,
    };

    public bool CanResolve(Entry e)
    {
        foreach (var run in e.Runs)
        {
            if (run.IsInline)
                continue;
            var src = PoolFor(run.PoolSelector);
            // Selectors 3 to 15, or a base pool that was not attached, make the entry
            // unresolvable. The offset is at most 0x0FFF_FFFF and the length at most 255, so the
            // sum cannot overflow.
            if (src == null || run.PoolOffset + run.Length > src.Length)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The runs of each row are clipped to the width, the rows to the
    /// height. Pixel index 0 means clear.
    /// </summary>
    public byte[] DecodeIndices(Entry e, bool strict = false)
    {
        // The buffer starts at index 0, so rows and pixels that no run covers stay clear.
        var px = new byte[e.Width * e.Height];
        int runIndex = 0;
        // If RunsPerRow is shorter than the height, the remaining rows stay clear. Extra row
        // counts are ignored.
        int rows = Math.Min(e.Height, e.RunsPerRow.Length);
        for (int y = 0; y < rows; y++)
        {
            int row = y * e.Width;
            // runIndex is shared across rows. Skipped and clipped runs still advance it through
            // the loop increment, so the next row starts at its own first run.
            for (int remaining = e.RunsPerRow[y]; remaining > 0 && runIndex < e.Runs.Length; remaining--, runIndex++)
            {
                var run = e.Runs[runIndex];
                // Runs are clipped only on the right. With width 10, x 8 and length 5, two pixels
                // are drawn. A run starting at or past the width is dropped.
                int len = Math.Min(run.Length, e.Width - run.X);
                if (len <= 0)
                    continue;
                if (run.IsInline)
                {
                    for (int k = 0; k < len; k++)
                        px[row + run.X + k] = (byte)(run.Data >> (8 * k));
                    continue;
                }
                var src = PoolFor(run.PoolSelector);
                int off = run.PoolOffset;
                // Only the clipped length must lie in the pool, while CanResolve checks the full
                // run length. A run cut at the right edge may therefore still decode here.
                if (src == null || off + len > src.Length)
                {
                    if (strict)
                        throw new InvalidDataException(string.Format(
                            "{0}: run of '{1}' references pool {2} @{3}+{4}, not available",
                            SourceName, e.Name, run.PoolSelector, off, len));
                    continue;
                }
                Buffer.BlockCopy(src, off, px, row + run.X, len);
            }
        }
        return px;
    }

    public ushort DisplayColor(int index)
    {
        // Bit 5 is removed from every colour, so 0x0020 comes out only for a colour that would
        // otherwise be 0. The value 0 itself is left for clear pixels.
        ushort col = (ushort)(Palette[index & 0xFF] & ~0x0020);   // drop bit 5
        return col != 0 ? col : (ushort)0x0020;
    }

    public Bitmap16 Decode(Entry e, bool strict = false)
    {
        var idx = DecodeIndices(e, strict);
        var table = new ushort[256];
        // Index 0 is left at 0 so clear pixels stay clear after the lookup.
        for (int i = 1; i < 256; i++)
            table[i] = DisplayColor(i);   // 0 stays 0 = clear
        var px = new ushort[idx.Length];
        for (int i = 0; i < idx.Length; i++)
            px[i] = table[idx[i]];
        return new Bitmap16(e.Width, e.Height, px);
    }

    public Bitmap16? Decode(string name, bool strict = false)
    {
        var e = Find(name);
        return e == null ? null : Decode(e, strict);
    }

    /// <summary>
    /// The anchor point of an image: the middle of its bottom row, as (x, y).
    /// </summary>
    public static (int X, int Y) FootAnchor(Entry e) => (e.Width / 2, e.Height - 1);

    sealed class Reader
    {
        readonly byte[] _d;
        readonly string? _name;
        public int Pos;

        public Reader(byte[] d, string? name)
        {
            _d = d;
            _name = name;
        }

        void Need(int n)
        {
            // A negative n is rejected here, which covers negative sizes passed to Bytes.
            if (n < 0 || Pos + n > _d.Length)
                throw new InvalidDataException(
                    string.Format("HLine pool truncated at {0} (+{1}): {2}", Pos, n, _name));
        }

        public int I32()
        {
            Need(4);
            int v = BitConverter.ToInt32(_d, Pos);
            Pos += 4;
            return v;
        }

        public ulong U64()
        {
            Need(8);
            ulong v = BitConverter.ToUInt64(_d, Pos);
            Pos += 8;
            return v;
        }

        public byte U8()
        {
            Need(1);
            return _d[Pos++];
        }

        public uint U32()
        {
            Need(4);
            uint v = BitConverter.ToUInt32(_d, Pos);
            Pos += 4;
            return v;
        }

        public byte[] Bytes(int n)
        {
            Need(n);
            var b = new byte[n];
            Buffer.BlockCopy(_d, Pos, b, 0, n);
            Pos += n;
            return b;
        }

        public int Remaining => _d.Length - Pos;

        public int ArrayCount(int elemSize)
        {
            int count = I32();
            I32();   // array capacity
            // The product is taken in long so a huge count cannot overflow past the check. Pos - 8
            // points back at the count.
            if (count < 0 || (long)count * elemSize > Remaining)
                throw new InvalidDataException(
                    $"HLine pool: bad array length {count} at {Pos - 8}: {_name}");
            return count;
        }
    }
}
