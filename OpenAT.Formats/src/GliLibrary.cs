/*
 * Reads a GLIB archive held fully in memory. The constructor walks the entry table once, keeps
 * only image entries whose 76-byte headers fit in the buffer, and indexes them both by name
 * (case-insensitive) and in file order. Pixels are not touched until Get or Decode is called. Get
 * decodes an entry into a Bitmap16 and caches it under the name it was asked with, so a repeat
 * call with that name returns the same object. Depth-16 rows are block-copied; other depths are
 * rebuilt pixel by pixel from the channel masks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenAT.Formats;

/// <summary>
/// GLIB libraries: images in one file.
///
/// ```
///   header  := "GLIB" ... count@34 firstEntryOffset@38
///   entry   := u32 length  u8 type  char[8] name  u32 offset
///   image   := u32 dataskip  u32 size  u32 xdim  u32 ydim  ...
///              i32 depthBits@24 ...
///              u32 rMask@32 u32 gMask@36 u32 bMask@40
/// ```
/// Depth 16 pixels are copied as they are; other depths are converted
/// through the channel masks.
/// </summary>
public sealed class GliLibrary
{
    // The only entry type that is read: images.
    private const int ChunkGfx = 1;

    public sealed class Entry
    {
        public string Name = "";
        public int Offset;        // start of the pixel block
        public int Width, Height;
        /// <summary>
        /// Bytes per stored row, derived in ReadImageHeader as DataSize / Height with integer
        /// division, e.g. size 3200 and height 20 give 160.
        /// </summary>
        public int Pitch;
        public int BitDepth;
        public int DataSize;
        public uint RMask, GMask, BMask;
    }

    /// <summary>
    /// The whole file. Entries hold only offsets into it, so Decode keeps reading from this array
    /// after parsing.
    /// </summary>
    readonly byte[] _data;
    readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Entry> _ordered = new();
    /// <summary>
    /// Filled only by Get; calling Decode directly never stores a result here.
    /// </summary>
    readonly Dictionary<string, Bitmap16> _cache = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<Entry> Entries => _ordered;
    public string? SourceName { get; }

    public GliLibrary(byte[] data, string? sourceName = null)
    {
        _data = data;
        SourceName = sourceName;
        Parse();
    }

    public static GliLibrary Load(string path)
        => new(File.ReadAllBytes(path), Path.GetFileName(path));

    public static bool IsGli(byte[] data)
        => data.Length >= 8 && data[0] == 'G' && data[1] == 'L' && data[2] == 'I' && data[3] == 'B';

    void Parse()
    {
        if (!IsGli(_data))
            throw new InvalidDataException("Not a GLIB file: " + SourceName);
        int entryCount = BitConverter.ToInt32(_data, 34);
        int p = BitConverter.ToInt32(_data, 38);
        // The walk ends at the declared count, or when fewer than 5 bytes (the length and type)
        // remain at p.
        for (int i = 0; i < entryCount && p + 5 <= _data.Length; i++)
        {
            int length = BitConverter.ToInt32(_data, p);
            int type = _data[p + 4];
            // 17 bytes covers the 4-byte length, 1-byte type, 8-byte name and 4-byte offset.
            // Non-image entries are still stepped over by their length.
            if (type == ChunkGfx && p + 17 <= _data.Length)
            {
                var name = ReadName(p + 5);
                int offset = BitConverter.ToInt32(_data, p + 13);
                var entry = ReadImageHeader(name, offset);
                if (entry != null)
                {
                    // A repeated name replaces the earlier entry in the dictionary, while both
                    // stay in _ordered.
                    _entries[name] = entry;
                    _ordered.Add(entry);
                }
            }
            // A zero or negative length would leave p unchanged or move it backwards, so the walk
            // stops here.
            if (length <= 0)
                break;
            p += length;
        }
    }

    /// <summary>
    /// The name field is 8 bytes and ends early at the first zero byte. Each byte becomes one char.
    /// </summary>
    string ReadName(int at)
    {
        var sb = new StringBuilder(8);
        for (int i = 0; i < 8; i++)
        {
            byte b = _data[at + i];
            if (b == 0)
                break;
            sb.Append((char)b);
        }
        return sb.ToString();
    }

    Entry? ReadImageHeader(string name, int offset)
    {
        // Entries whose fixed 76-byte header would run past the buffer are dropped rather than
        // thrown on.
        if (offset < 0 || offset + 76 > _data.Length)
            return null;
        int skip = BitConverter.ToInt32(_data, offset);   // 0: pixels follow the 76-byte header
        int size = BitConverter.ToInt32(_data, offset + 4);
        int w = BitConverter.ToInt32(_data, offset + 8);
        int h = BitConverter.ToInt32(_data, offset + 12);
        int depth = BitConverter.ToInt32(_data, offset + 24);
        if (w <= 0 || h <= 0 || size <= 0)
            return null;
        // Depth 0 is treated as 16-bit, which sends the entry to the direct-copy path in Decode.
        if (depth == 0)
            depth = 16;
        uint rMask = BitConverter.ToUInt32(_data, offset + 32);
        uint gMask = BitConverter.ToUInt32(_data, offset + 36);
        uint bMask = BitConverter.ToUInt32(_data, offset + 40);
        // A depth other than 16 with all masks zero gets 8 bits per channel for red, green and
        // blue.
        if (depth != 16 && rMask == 0 && gMask == 0 && bMask == 0)
        {
            rMask = 0x00FF0000;
            gMask = 0x0000FF00;
            bMask = 0x000000FF;
        }
        return new Entry
        {
            Name = name,
            Offset = offset + (skip > 0 ? skip : 76),
            Width = w,
            Height = h,
            BitDepth = depth,
            DataSize = size,
            Pitch = size / h,
            RMask = rMask,
            GMask = gMask,
            BMask = bMask,
        };
    }

    public bool Contains(string name) => _entries.ContainsKey(name);

    public Entry? GetEntry(string name) => _entries.TryGetValue(name, out var e) ? e : null;

    /// <summary>Image by entry name, decoded and cached.</summary>
    public Bitmap16? Get(string name)
    {
        if (_cache.TryGetValue(name, out var cached))
            return cached;
        var entry = GetEntry(name);
        if (entry == null)
            return null;
        var img = Decode(entry);
        _cache[name] = img;
        return img;
    }

    /// <summary>
    /// 16-bit rows are copied unchanged; other depths are split into
    /// channels by the masks and rebuilt with <see cref="Bitmap16.FromRgb"/>.
    /// </summary>
    public Bitmap16 Decode(Entry e)
    {
        var px = new ushort[e.Width * e.Height];
        if (e.BitDepth == 16)
        {
            // Each row copies at most Width*2 bytes, so padding inside Pitch is skipped. For
            // example, width 10 and pitch 24 copy 20 bytes, then the next row starts 24 bytes on.
            int rowBytes = Math.Min(e.Pitch, e.Width * 2);
            for (int y = 0; y < e.Height; y++)
            {
                int p = e.Offset + y * e.Pitch;
                // If a row would run past the data, copying stops and later rows stay zero.
                if (p + rowBytes > _data.Length)
                    break;
                Buffer.BlockCopy(_data, p, px, y * e.Width * 2, rowBytes);
            }
        }
        else
        {
            int bytesPerPixel = e.BitDepth / 8;
            for (int y = 0; y < e.Height; y++)
            {
                for (int x = 0; x < e.Width; x++)
                {
                    int i = e.Offset + y * e.Pitch + x * bytesPerPixel;
                    if (i + bytesPerPixel > _data.Length)
                        break;
                    uint v = 0;
                    // The pixel's bytes are assembled little-endian into v before masking.
                    for (int b = 0; b < bytesPerPixel; b++)
                        v |= (uint)_data[i + b] << (8 * b);
                    px[y * e.Width + x] = Bitmap16.FromRgb(
                        Channel(v, e.RMask), Channel(v, e.GMask), Channel(v, e.BMask));
                }
            }
        }
        return new Bitmap16(e.Width, e.Height, px);
    }

    // Map the masked value to an 8-bit channel.
    static int Channel(uint v, uint mask)
    {
        // A zero mask returns 0, which also keeps the shift loop below from running forever.
        // Otherwise, shift finds the lowest set bit and the masked value is scaled from 0..bits to
        // 0..255. For mask 0x00FF0000 and v 0x00800000: shift 16, bits 0xFF, giving 0x80*255/255 =
        // 128. A 5-bit mask 0x7C00 maps 0x1F to 255.
        if (mask == 0)
            return 0;
        int shift = 0;
        while (((mask >> shift) & 1) == 0)
            shift++;
        uint bits = mask >> shift;
        return (int)((((v & mask) >> shift) * 255) / bits);
    }
}
