/*
 * Decodes Smacker video data held entirely in memory. Open reads the header, the per-frame size
 * and type tables and four Huffman trees, and keeps the byte array for later frame decoding. Each
 * DecodeNextFrame call then works through one frame in three steps: a palette delta, up to seven
 * audio chunks, then 4x4 video blocks written into the shared Indices buffer. Skip blocks leave
 * earlier pixels in place, so frames must be decoded in order; looping uses either the ring frame
 * or Rewind. ToRgba combines Indices and Palette into a byte image.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Formats;

/// <summary>
/// Decoder for Smacker video files (.smk). Audio (uncompressed PCM or Huffman-coded
/// deltas, up to 7 tracks) is decoded and exposed per decoded frame via `LastAudio`
/// and `GetLastAudio`; mixing the tracks is the caller's job.
/// </summary>
public sealed class SmackerVideo
{
    public const int HeaderSize = 104; // Smk2 and Smk4 headers are the same size
    public const int MaxAudioTracks = 7;

    // Header flags
    private const uint FlagRingFrame = 0x1u;
    private const uint FlagYInterlaced = 0x2u;
    private const uint FlagYDoubled = 0x4u;

    /// <summary>
    /// Maps the 6-bit run field of a block-type word to a block count: indices 0–58 give 1–59, and
    /// 59–63 give 128, 256, 512, 1024 and 2048. For example, index 60 gives 128 &lt;&lt; 1 = 256.
    /// </summary>
    private static int[] BuildRunTable()
    {
        var t = new int[64];
        for (int i = 0; i < 59; i++) t[i] = i + 1;
        for (int i = 59; i < 64; i++) t[i] = 128 << (i - 59);
        return t;
    }
    private static readonly int[] RunTable = BuildRunTable();

    // ------------------------------------------------------------------
    // Bitstream: bytes are consumed in order, each byte LSB-first.
    // ------------------------------------------------------------------
    private sealed class BitReader
    {
        private readonly byte[] _d;
        private readonly int _end;
        private int _pos;
        private uint _buf;
        private int _cnt;

        /// <summary>
        /// The end is clamped to the array length, so reads past it never index out of range.
        /// </summary>
        public BitReader(byte[] d, int start, int end) { _d = d; _pos = start; _end = Math.Min(end, d.Length); }

        /// <summary>
        /// Tops the buffer up a byte at a time until it holds more than 24 bits. Each new byte goes
        /// above the bits already held, so the lowest buffered bit is always the next one. Past
        /// _end zeros are supplied, while _pos still advances.
        /// </summary>
        private void Fill()
        {
            while (_cnt <= 24)
            {
                byte b = _pos < _end ? _d[_pos] : (byte)0;
                _pos++;
                _buf |= (uint)b << _cnt;
                _cnt += 8;
            }
        }

        public int ReadBit()
        {
            if (_cnt == 0) Fill();
            uint v = _buf & 1u;
            _buf >>= 1;
            _cnt--;
            return (int)v;
        }

        /// <summary>
        /// n must be at most 25 so that a single Fill can supply it; callers here ask for 8 or 16.
        /// </summary>
        public int ReadBits(int n)
        {
            if (_cnt < n) Fill();
            int v = (int)(_buf & ((1u << n) - 1));
            _buf >>= n;
            _cnt -= n;
            return v;
        }

        /// <summary>
        /// Skip must follow a Peek of at least as many bits, because it does not refill.
        /// </summary>
        public uint Peek(int n)
        {
            if (_cnt < n) Fill();
            return _buf & ((1u << n) - 1);
        }

        public void Skip(int n) { _buf >>= n; _cnt -= n; }
    }

    // ------------------------------------------------------------------
    // Huffman trees read from the bitstream. Nodes are stored as int pairs
    // referenced by index. A node value c >= 0 is an inner node (index c);
    // negative marks a leaf carrying symbol ~c.
    // ------------------------------------------------------------------
    private abstract class PrefixTree
    {
        protected readonly List<int> Nodes = new();
        protected int Root;

        // 10-bit direct-decode table: for each 10-bit pattern, the node reached
        // from Root after consuming up to 10 bits, packed as
        // (node << 5) | bitsConsumed. Codes longer than 10 bits continue with
        // a bit-by-bit walk from that node.
        private const int TableBits = 10;
        /// <summary>
        /// Entries with a leaf reached early stay valid after packing: leaf ~3 (-4) packs to (-4
        /// &lt;&lt; 5) | 2 = -126. Masking with 0x1F gives back 2, and an arithmetic shift by 5
        /// gives back -4.
        /// </summary>
        private int[] _table;   // ~4 KiB per tree, shared for every decode of that tree
        private int[] _nodes;   // flat array mirror of Nodes for the fallback walk

        /// <summary>
        /// Looks up the node reached by the next 10 bits and skips only the bits that path actually
        /// used. A leaf reached inside the table needs no further bits; deeper codes finish bit by
        /// bit from the stored inner node. Near the end of data, the zero padding from Fill keeps
        /// the peek defined.
        /// </summary>
        protected int Walk(BitReader br)
        {
            int n = Root;
            // A tree whose root is a leaf decodes its single symbol without reading any bits.
            if (n < 0) return ~n; // degenerate single-symbol tree
            uint pattern = br.Peek(TableBits);
            int e = _table[(int)pattern];
            int bits = e & 0x1F;
            br.Skip(bits);
            n = e >> 5;
            while (n >= 0)
                n = _nodes[2 * n + br.ReadBit()];
            return ~n;
        }

        /// <summary>
        /// Must run after all nodes are read, since both the flat copy and the table are taken from
        /// Nodes at that moment. Each of the 1024 patterns is walked from Root, taking its bits
        /// from the lowest upward, the same order BitReader delivers them.
        /// </summary>
        protected void BuildTable()
        {
            _nodes = Nodes.ToArray();
            _table = new int[1 << TableBits];
            if (Root < 0) return;
            for (int p = 0; p < _table.Length; p++)
            {
                int n = Root;
                int bitsConsumed = 0;
                while (n >= 0 && bitsConsumed < TableBits)
                {
                    int bit = (p >> bitsConsumed++) & 1;
                    n = Nodes[2 * n + bit];
                }
                _table[p] = (n << 5) | bitsConsumed;
            }
        }

        /// <summary>
        /// Node i occupies Nodes[2i] (bit 0 child) and Nodes[2i+1] (bit 1 child). The parent slot
        /// is reserved before its children are read, so the parent gets the lower index.
        /// </summary>
        protected int NewNode() { Nodes.Add(0); Nodes.Add(0); return Nodes.Count / 2 - 1; }
    }

    private sealed class ByteTree : PrefixTree
    {
        public static ByteTree Read(BitReader br)
        {
            var t = new ByteTree();
            // A leading 0 bit means the tree is absent, and every decode then yields symbol 0.
            if (br.ReadBit() == 0) { t.Root = -1; t.BuildTable(); return t; }
            t.Root = t.ReadNode(br, 0);
            br.ReadBit(); // reserved / terminator
            t.BuildTable();
            return t;
        }

        /// <summary>
        /// The stream is a preorder walk: bit 0 is a leaf followed by its 8-bit symbol, and bit 1
        /// is an inner node followed by its left and then its right subtree. The depth limit stops
        /// runaway recursion on bad data.
        /// </summary>
        private int ReadNode(BitReader br, int depth)
        {
            if (depth > 32) throw new InvalidDataException("smk huffman tree too deep");
            if (br.ReadBit() == 0) return ~br.ReadBits(8);
            int idx = NewNode();
            int l = ReadNode(br, depth + 1);
            int r = ReadNode(br, depth + 1);
            Nodes[2 * idx] = l;
            Nodes[2 * idx + 1] = r;
            return idx;
        }

        public int Decode(BitReader br) => Walk(br);
    }

    // Tree of 16-bit values whose three escape values map to the entries
    // of the recent-value cache.
    private sealed class BigTree : PrefixTree
    {
        private ByteTree _lo, _hi;
        private readonly int[] _esc = new int[3];
        private readonly int[] _cache = new int[3];

        /// <summary>
        /// The two byte trees and the three escape values come before the main tree's nodes,
        /// because leaves are decoded through those byte trees while the main tree is being read.
        /// </summary>
        public static BigTree Read(BitReader br)
        {
            var t = new BigTree();
            if (br.ReadBit() == 0) { t.Root = -1; t.BuildTable(); return t; }
            t._lo = ByteTree.Read(br);
            t._hi = ByteTree.Read(br);
            for (int i = 0; i < 3; i++) t._esc[i] = br.ReadBits(16);
            t.Root = t.ReadNode(br, 0);
            br.ReadBit();
            t.BuildTable();
            return t;
        }

        private int ReadNode(BitReader br, int depth)
        {
            if (depth > 64) throw new InvalidDataException("smk big tree too deep");
            if (br.ReadBit() == 0)
            {
                // Leaf values are 16 bits, low byte first. Escape matches are replaced by
                // CacheLeaf-based markers, which lie above 0xFFFF and so cannot collide with a
                // real value.
                int v = _lo.Decode(br) | (_hi.Decode(br) << 8);
                if (v == _esc[0]) v = CacheLeaf;
                else if (v == _esc[1]) v = CacheLeaf + 1;
                else if (v == _esc[2]) v = CacheLeaf + 2;
                return ~v;
            }
            int idx = NewNode();
            int l = ReadNode(br, depth + 1);
            int r = ReadNode(br, depth + 1);
            Nodes[2 * idx] = l;
            Nodes[2 * idx + 1] = r;
            return idx;
        }

        public void ResetCache() => _cache[0] = _cache[1] = _cache[2] = 0;

        /// <summary>
        /// Marker leaves resolve to the cached value at that position. The result then becomes the
        /// cache front, unless it is already there. For example, with a cache of [5,7,9], decoding
        /// 9 gives [9,5,7], and decoding 5 next gives [5,9,7].
        /// </summary>
        public int Decode(BitReader br)
        {
            int v = Walk(br);
            if (v >= CacheLeaf) v = _cache[v - CacheLeaf];

            // Three-entry recent-value cache: a new value is pushed to the front.
            if (_cache[0] != v)
            {
                _cache[2] = _cache[1];
                _cache[1] = _cache[0];
                _cache[0] = v;
            }
            return v;
        }
    }
    private const int CacheLeaf = 0x10000;

    // ------------------------------------------------------------------
    // Instance
    // ------------------------------------------------------------------
    private byte[] _d;
    private int[] _frameOffset, _frameSize;
    private byte[] _frameType;
    private bool[] _keyFrame;
    private BigTree _mmap, _mclr, _full, _type;
    /// <summary>
    /// Receives clipped edge blocks whole, so their bits are still consumed and only the pixels
    /// inside the picture are copied out.
    /// </summary>
    private readonly byte[] _blockTmp = new byte[16]; // off-canvas block staging
    /// <summary>
    /// Holds the palette as it was before the current frame's palette update, so copy commands read
    /// old entries.
    /// </summary>
    private uint[] _palScratch = new uint[256];       // reused palette-copy buffer

    public bool Loop;
    public bool IsSmk4 { get; private set; }

    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Destination rows: Height doubled when the stream carries interlace or
    /// y-double flags, so a renderer can present at the true display aspect.</summary>
    public int DisplayHeight => (IsYDoubled || IsYInterlaced) ? Height * 2 : Height;
    public int FrameCount { get; private set; }
    public int FrameRateRaw { get; private set; }
    public double FrameRate { get; private set; }
    public uint Flags { get; private set; }
    public bool HasRingFrame => (Flags & FlagRingFrame) != 0;
    public bool IsYInterlaced => (Flags & FlagYInterlaced) != 0;
    public bool IsYDoubled => (Flags & FlagYDoubled) != 0;

    public SmackerAudioTrack[] AudioTracks { get; private set; }

    /// <summary>Palette index (0–255) per pixel for the most recently decoded frame.</summary>
    public byte[] Indices { get; private set; }
    /// <summary>What the indices look like today: opaque RGBA.</summary>
    public uint[] Palette { get; private set; }
    /// <summary>True when the most recently decoded frame changed the palette.</summary>
    public bool PaletteChanged { get; private set; }

    /// <summary>Int16 PCM of track 0 for the last decoded frame (Length 0 = none).</summary>
    public short[] LastAudio => _audio[0];
    /// <summary>
    /// The format properties all describe track 0 only; other tracks are reached through
    /// AudioTracks.
    /// </summary>
    public int SampleRate => AudioTracks[0].SampleRate;
    public int Channels => AudioTracks[0].Channels;
    public int Bits => AudioTracks[0].Bits;
    public bool HasAudio => AudioTracks[0].Present;

    /// <summary>Index of the most recently decoded frame, -1 before the first.</summary>
    public int CurrentFrame { get; private set; } = -1;

    private SmackerVideo() { }

    public static SmackerVideo Open(byte[] data)
    {
        if (data == null || data.Length < HeaderSize) throw new InvalidDataException("smk too short");
        if (data[0] != (byte)'S' || data[1] != (byte)'M' || data[2] != (byte)'K' ||
            (data[3] != (byte)'2' && data[3] != (byte)'4'))
            throw new InvalidDataException("not a Smacker file");

        // Bytes 0–3 are the signature checked above. Width, height, frame count, frame rate and
        // flags follow as little-endian 32-bit values at offsets 4–20.
        var v = new SmackerVideo { _d = data, IsSmk4 = data[3] == (byte)'4' };
        v.Width = BitConverter.ToInt32(data, 4);
        v.Height = BitConverter.ToInt32(data, 8);
        v.FrameCount = BitConverter.ToInt32(data, 12);
        v.FrameRateRaw = BitConverter.ToInt32(data, 16);
        v.Flags = BitConverter.ToUInt32(data, 20);
        if (v.Width <= 0 || v.Height <= 0 || v.Width > 8192 || v.Height > 8192 || v.FrameCount < 0)
            throw new InvalidDataException("bad smk dimensions");

        int mpf = v.FrameRateRaw;
        // A positive value is milliseconds per frame, a negative one is hundred-thousandths of a
        // second, and zero means 10 fps. For example, 50 gives 20 fps, and -10000 gives 100000 /
        // 10000 = 10 fps.
        v.FrameRate = mpf > 0 ? 1000.0 / mpf : mpf < 0 ? 100000.0 / -(double)mpf : 10.0;

        v.AudioTracks = new SmackerAudioTrack[MaxAudioTracks];
        for (int i = 0; i < MaxAudioTracks; i++)
        {
            // Per-track info word: bit 31 compressed, 30 present, 29 16-bit, 28 stereo, 27–26
            // unsupported, and bits 0–23 the sample rate. For example, 0xE000AC44 is a present,
            // compressed, 16-bit mono track at 44100 Hz.
            uint info = BitConverter.ToUInt32(data, 72 + i * 4);
            v.AudioTracks[i] = new SmackerAudioTrack
            {
                Index = i,
                MaxChunkSize = BitConverter.ToInt32(data, 24 + i * 4),
                Present = (info & 0x40000000) != 0,
                Compressed = (info & 0x80000000) != 0,
                Bits = (info & 0x20000000) != 0 ? 16 : 8,
                Channels = (info & 0x10000000) != 0 ? 2 : 1,
                Unsupported = (info & 0x0C000000) != 0,
                SampleRate = (int)(info & 0x00FFFFFF),
            };
            // Starting each track empty means LastAudio and GetLastAudio return an empty array
            // before any frame is decoded.
            v._audio[i] = Array.Empty<short>();
        }

        int treeSize = BitConverter.ToInt32(data, 52);
        // Trees start after the header, then four size bytes per frame, then one type byte per
        // frame, and five more bytes when a ring frame is present.
        long trees = HeaderSize + v.FrameCount * 4L + v.FrameCount
                      + (v.HasRingFrame ? 5 : 0);
        if (trees + treeSize > data.Length || treeSize < 0)
            throw new InvalidDataException("smk truncated");

        // The ring frame, when present, is stored as one extra slot after the last regular frame.
        int slots = v.FrameCount + (v.HasRingFrame ? 1 : 0);
        v._frameOffset = new int[slots];
        v._frameSize = new int[slots];
        v._frameType = new byte[slots];
        v._keyFrame = new bool[slots];
        long cursor = trees + treeSize;
        for (int i = 0; i < slots; i++)
        {
            // The low bit marks a key frame, and the low two bits are masked off to get the size.
            // For example, 0x1001 is a 4096-byte key frame.
            uint e = BitConverter.ToUInt32(data, HeaderSize + i * 4);
            v._keyFrame[i] = (e & 1) != 0;
            long sz = e & 0xFFFFFFFCu;
            // Offsets are running sums of the sizes and are clamped to the data length. A
            // truncated file therefore yields short or empty frames instead of out-of-range
            // offsets.
            if (cursor > data.Length) cursor = data.Length;
            v._frameOffset[i] = (int)cursor;
            v._frameSize[i] = (int)Math.Min(sz, data.Length - cursor);
            // The type bytes start right after the slots' size words.
            v._frameType[i] = data[HeaderSize + slots * 4 + i];
            cursor += sz;
        }

        // The four trees are read in a fixed order from one continuous bitstream, and they are the
        // same for every frame.
        var br = new BitReader(data, (int)trees, (int)(trees + treeSize));
        v._mmap = BigTree.Read(br);
        v._mclr = BigTree.Read(br);
        v._full = BigTree.Read(br);
        v._type = BigTree.Read(br);

        v.Indices = new byte[v.Width * v.Height];
        v.Palette = new uint[256];
        v.ResetPalette();
        return v;
    }

    public static SmackerVideo Open(string path) => Open(File.ReadAllBytes(path));

    /// <summary>
    /// Resets the decoder to its state before frame 0: black indices, opaque black palette and no
    /// audio.
    /// </summary>
    public void Rewind()
    {
        Array.Clear(Indices, 0, Indices.Length);
        ResetPalette();
        CurrentFrame = -1;
        PaletteChanged = false;
        for (int i = 0; i < MaxAudioTracks; i++) _audio[i] = Array.Empty<short>();
    }

    private void ResetPalette()
    {
        for (int i = 0; i < 256; i++) Palette[i] = 0xFF000000;   // opaque black
    }

    public bool IsKeyFrame(int frame) => _keyFrame[frame];

    /// <summary>
    /// Advances to the next frame (honouring the ring frame and, if set, looping
    /// back to frame 0) and decodes it. Returns false at end of file when looping
    /// is off. Decoding must proceed frame by frame since the predictor cache
    /// carries state across frames.
    /// </summary>
    public bool DecodeNextFrame()
    {
        // At the end of the stream, a ring frame (if present) is decoded as a delta on top of the
        // last picture, so it reproduces frame 0. CurrentFrame is then set to 0, and the next call
        // continues with frame 1. Without a ring frame, the image is cleared and frame 0 is
        // decoded from scratch.
        int next = CurrentFrame + 1;
        if (next >= FrameCount)
        {
            // A stream with no frames never loops, even with Loop set.
            if (!Loop || FrameCount == 0) return false;
            if (HasRingFrame)
            {
                DecodeFrame(FrameCount);
                CurrentFrame = 0;
                return true;
            }
            else
            {
                Rewind();
                next = 0;
            }
        }
        DecodeFrame(next);
        CurrentFrame = next;
        return true;
    }

    // Per-track decoded audio of the current frame (empty when absent).
    private short[][] _audio = new short[MaxAudioTracks][];

    /// <summary>Decoded PCM for one track of the most recent frame (empty when absent).</summary>
    public short[] GetLastAudio(int track) => _audio[track];

    private void DecodeFrame(int f)
    {
        int pos = _frameOffset[f], end = pos + _frameSize[f];
        // Bit 0 of the type byte marks a palette chunk, and bits 1–7 mark audio chunks for tracks
        // 0–6.
        byte type = _frameType[f];
        PaletteChanged = false;

        // 1. Palette
        if ((type & 0x01) != 0 && pos < end)
        {
            // The length byte counts itself in units of four bytes; a zero still advances one
            // byte. For example, 0x30 gives 192 bytes: the length byte followed by 191 bytes of
            // palette commands.
            int palSize = _d[pos] * 4;
            if (palSize == 0) palSize = 1;
            int palEnd = Math.Min(pos + palSize, end);
            DecodePalette(pos + 1, palEnd);
            PaletteChanged = true;
            pos += palSize;
        }

        // 2. Audio: description words followed by the chunks
        for (int t = 0; t < MaxAudioTracks; t++)
        {
            _audio[t] = Array.Empty<short>();
            if ((type & (0x02 << t)) == 0) continue;
            if (pos + 4 > end) break;
            // Each audio chunk starts with its own total length, including these four bytes.
            int ssz = BitConverter.ToInt32(_d, pos);
            // A bad length swallows the rest of the frame, so pos reaches end and no video is
            // decoded for this frame.
            if (ssz < 4 || pos + ssz > end) ssz = end - pos; // treat as end-of-frame
            try { _audio[t] = DecodeAudio(AudioTracks[t], pos + 4, pos + ssz); }
            catch (InvalidDataException) { _audio[t] = Array.Empty<short>(); }
            pos += ssz;
        }

        // 3. Video
        if (pos < end) DecodeVideo(pos, end);
    }

    // ------------------------------------------------------------------
    // Palette
    // ------------------------------------------------------------------
    private static uint Rgb(int r, int g, int b)
    {
        // Expands 6-bit components to 8 bits by repeating their top two bits in the low bits, so
        // 63 becomes 255 and 32 becomes 130. The packed value is 0xAABBGGRR, which gives R, G, B,
        // A byte order in ToRgba.
        r &= 0x3F; g &= 0x3F; b &= 0x3F;
        uint rr = (uint)(r << 2 | r >> 4);
        uint gg = (uint)(g << 2 | g >> 4);
        uint bb = (uint)(b << 2 | b >> 4);
        return 0xFF000000u | (bb << 16) | (gg << 8) | rr;
    }

    /// <summary>
    /// Three commands: bit 7 set keeps the next (low7 + 1) entries unchanged; bit 6 set copies
    /// (low6 + 1) entries from the old palette, starting at the index in the next byte; otherwise
    /// the byte and the two after it are R, G, B. For example, 0x83 keeps 4 entries, and 0x45 0x10
    /// copies old entries 16–21.
    /// </summary>
    private void DecodePalette(int pos, int end)
    {
        var prev = _palScratch;
        Array.Copy(Palette, prev, 256);
        for (int i = 0; i < 256 && pos < end;)
        {
            int b0 = _d[pos++];
            if ((b0 & 0x80) != 0) i += (b0 & 0x7F) + 1;
            else if ((b0 & 0x40) != 0)
            {
                int repeat = (b0 & 0x3F) + 1;
                if (pos >= end) break;
                int src = _d[pos++];
                for (int j = 0; j < repeat && i < 256 && src < 256; j++)
                    Palette[i++] = prev[src++];
            }
            else
            {
                if (pos + 2 > end) break;
                Palette[i++] = Rgb(b0, _d[pos], _d[pos + 1]);
                pos += 2;
            }
        }
    }

    // ------------------------------------------------------------------
    // Video blocks
    // ------------------------------------------------------------------
    private void DecodeVideo(int pos, int end)
    {
        // The recent-value caches restart at zero for every frame's video data.
        var br = new BitReader(_d, pos, end);
        _mmap.ResetCache(); _mclr.ResetCache(); _full.ResetCache(); _type.ResetCache();

        int w = Width, h = Height;
        // The picture is covered by 4x4 blocks in raster order, rounded up. For example, a width
        // of 10 gives three block columns, the last one holding only two pixel columns.
        int bw = (w + 3) >> 2, bh = (h + 3) >> 2;
        int total = bw * bh;
        bool edgeBlocks = (w & 3) != 0 || (h & 3) != 0;
        var px = Indices;

        int n = 0;
        while (n < total)
        {
            // Block word: bits 0–1 select mono (0), full (1), skip (2) or solid (3); bits 2–7
            // index RunTable; bits 8–15 are the solid fill colour.
            int word = _type.Decode(br);
            int type = word & 0x03;
            int run = RunTable[(word >> 2) & 0x3F];
            int mode = word >> 8;

            int fmode = 0;
            // Smk4 full blocks carry a sub-mode: bit 1 gives 1, bits 01 give 2, and bits 00 give
            // 0. These bits are read once per run, not per block.
            if (type == 1 && IsSmk4)
            {
                if (br.ReadBit() != 0) fmode = 1;
                else if (br.ReadBit() != 0) fmode = 2;
            }

            // Skipped blocks keep whatever the previous frames left in Indices. A run may
            // overshoot total, which simply ends the loop.
            if (type == 2) { n += run; continue; }

            for (; run > 0 && n < total; run--, n++)
            {
                int bx = (n % bw) << 2, by = (n / bw) << 2;
                if (!edgeBlocks || (bx + 4 <= w && by + 4 <= h))
                {
                    int o = by * w + bx;
                    switch (type)
                    {
                        case 0: MonoBlock(br, px, o, w); break;
                        case 1: FullBlock(br, px, o, w, fmode); break;
                        default:
                            byte fill = (byte)mode;
                            for (int y = 0; y < 4; y++) { px[o] = fill; px[o + 1] = fill; px[o + 2] = fill; px[o + 3] = fill; o += w; }
                            break;
                    }
                }
                else
                {
                    var tmp = _blockTmp;
                    switch (type)
                    {
                        case 0: MonoBlock(br, tmp, 0, 4); break;
                        case 1: FullBlock(br, tmp, 0, 4, fmode); break;
                        default:
                            for (int i = 0; i < 16; i++) tmp[i] = (byte)mode;
                            break;
                    }
                    for (int y = 0; y < 4 && by + y < h; y++)
                        for (int x = 0; x < 4 && bx + x < w; x++)
                            px[(by + y) * w + bx + x] = tmp[y * 4 + x];
                }
            }
        }
    }

    // Monochrome block: two colours from the MCLR tree (high byte, low byte) and 16
    // one-bit selectors from the MMAP tree, 4 per row.
    private void MonoBlock(BitReader br, byte[] px, int o, int stride)
    {
        // The colour value comes before the selector map. A set selector bit picks the high byte;
        // the low nibble covers the top row, with bit 0 leftmost.
        int clr = _mclr.Decode(br);
        int bits = _mmap.Decode(br);
        byte hi = (byte)(clr >> 8), lo = (byte)clr;
        for (int y = 0; y < 4; y++)
        {
            px[o] = (bits & 1) != 0 ? hi : lo;
            px[o + 1] = (bits & 2) != 0 ? hi : lo;
            px[o + 2] = (bits & 4) != 0 ? hi : lo;
            px[o + 3] = (bits & 8) != 0 ? hi : lo;
            o += stride;
            bits >>= 4;
        }
    }

    // Full-colour block family selected by the per-block mode.
    private void FullBlock(BitReader br, byte[] px, int o, int stride, int mode)
    {
        // Mode 0 reads two values per row, and the first fills the right pixel pair. Within each
        // pair, the low byte is the left pixel.
        switch (mode)
        {
            case 0:
            {
                for (int y = 0; y < 4; y++)
                {
                    int a = _full.Decode(br);
                    px[o + 2] = (byte)a; px[o + 3] = (byte)(a >> 8);
                    int b = _full.Decode(br);
                    px[o] = (byte)b; px[o + 1] = (byte)(b >> 8);
                    o += stride;
                }
                break;
            }
            case 1:
            {
                // One FULL value per pair of rows: two colours, each filling a 2x2 quadrant.
                for (int qy = 0; qy < 2; qy++)
                {
                    int bits = _full.Decode(br);
                    byte i0 = (byte)bits, i1 = (byte)(bits >> 8); // tree value: low byte applies to pixels 0/1 of the row pair
                    for (int y = 0; y < 2; y++)
                    {
                        px[o] = i0; px[o + 1] = i0; px[o + 2] = i1; px[o + 3] = i1;
                        o += stride;
                    }
                }
                break;
            }
            default:
            {
                // Two FULL values per pair of rows: four colours, each row repeated twice.
                for (int qy = 0; qy < 2; qy++)
                {
                    // b2 fills the left pair and b1 the right pair, in both rows of the pair.
                    int b1 = _full.Decode(br), b2 = _full.Decode(br);
                    for (int y = 0; y < 2; y++)
                    {
                        px[o] = (byte)b2; px[o + 1] = (byte)(b2 >> 8);
                        px[o + 2] = (byte)b1; px[o + 3] = (byte)(b1 >> 8);
                        o += stride;
                    }
                }
                break;
            }
        }
    }

    // ------------------------------------------------------------------
    // Audio
    // ------------------------------------------------------------------
    private short[] DecodeAudio(SmackerAudioTrack trk, int pos, int end)
    {
        // Absent or unsupported tracks and empty chunks give no samples, while still letting the
        // frame go on.
        if (!trk.Present || trk.Unsupported || end <= pos) return Array.Empty<short>();

        if (!trk.Compressed)
        {
            int bytes = end - pos;
            if (trk.Bits == 16) // stored little-endian
            {
                // A trailing odd byte is dropped.
                var s = new short[bytes / 2];
                for (int i = 0; i < s.Length; i++)
                    s[i] = (short)(_d[pos + i * 2] | (_d[pos + i * 2 + 1] << 8));
                return s;
            }
            {
                var s = new short[bytes];
                // Unsigned 8-bit samples are centred and scaled: 0x80 becomes 0, 0xFF becomes
                // 32512 and 0x00 becomes -32768.
                for (int i = 0; i < bytes; i++) s[i] = (short)((_d[pos + i] - 128) << 8);
                return s;
            }
        }

        // Smacker DPCM
        if (end - pos < 4) return Array.Empty<short>();
        // The chunk starts with the unpacked byte count, followed by three flag bits: data
        // present, stereo and 16-bit (here dpcm).
        int unpacked = BitConverter.ToInt32(_d, pos);
        var br = new BitReader(_d, pos + 4, end);
        if (br.ReadBit() == 0) return Array.Empty<short>(); // no data
        int stereo = br.ReadBit();
        int   dpcm        = br.ReadBit();
        // The byte count is halved for 16-bit data to give a sample count; stereo samples are
        // interleaved.
        int size      = unpacked / (1 + dpcm);
        if (unpacked < 0 || size > 16 * 1024 * 1024) throw new InvalidDataException("bad smk audio size");

        // One tree per channel for 8-bit data. For 16-bit data there are two per channel, a
        // low-byte tree and then a high-byte tree. That gives 1, 2, 2 or 4 trees.
        var trees = new ByteTree[1 << (stereo + dpcm)];
        for (int i = 0; i < trees.Length; i++) trees[i] = ByteTree.Read(br);

        var outp = new short[size];
        int head = stereo + 1;
        if (size < head) return Array.Empty<short>();

        if (dpcm != 0)
        {
            var last = new int[2];
            // Start values are read last channel first, each high byte before low byte, and become
            // the first output samples.
            for (int c = stereo; c >= 0; c--)
            {
                int hi = br.ReadBits(8), lo = br.ReadBits(8);
                last[c] = (short)((hi << 8) | lo); // high byte first
            }
            for (int i = 0; i < head; i++) outp[i] = (short)last[i];
            for (int i = head; i < size; i++)
            {
                // ch alternates 0 and 1 for stereo and stays 0 for mono.
                int ch = i & stereo;
                int v = trees[ch * 2].Decode(br) | (trees[ch * 2 + 1].Decode(br) << 8);
                // Deltas wrap to 16 bits. For example, last = 100 with v = 0xFFFE gives 65634,
                // which casts to 98, a step of -2.
                last[ch] = (short)(last[ch] + v);
                outp[i] = (short)last[ch];
            }
        }
        else
        {
            var last = new int[2];
            for (int c = stereo; c >= 0; c--) last[c] = br.ReadBits(8);
            for (int i = 0; i < head; i++) outp[i] = (short)((last[i] - 128) << 8);
            for (int i = head; i < size; i++)
            {
                int ch = i & stereo;
                // 8-bit channels wrap modulo 256 before centring: 0x80 plus 5 gives 0x85, which is
                // output as 5 << 8 = 1280.
                last[ch] = (last[ch] + trees[ch].Decode(br)) & 0xFF;
                outp[i] = (short)((last[ch] - 128) << 8);
            }
        }
        return outp;
    }

    // ------------------------------------------------------------------
    // Output
    // ------------------------------------------------------------------
    /// <summary>
    /// Writes the current frame as RGBA8888 (R,G,B,A byte order) into <paramref name="dst"/>,
    /// which must hold Width*Height*4 bytes. With flipY the rows are written bottom-up,
    /// last image row first, as OpenGL texture upload expects.
    /// </summary>
    public void ToRgba(byte[] dst, bool flipY)
    {
        // Only Width x Height is written, never DisplayHeight; any row doubling is left to the
        // renderer.
        int w = Width, h = Height;
        if (dst == null || dst.Length < w * h * 4) throw new ArgumentException("dst too small");
        uint[] pal = Palette;
        byte[] idx = Indices;
        for (int y = 0; y < h; y++)
        {
            int src = y * w;
            int dstRow = flipY ? h - 1 - y : y;
            int o = dstRow * w * 4;
            for (int x = 0; x < w; x++)
            {
                uint c = pal[idx[src + x]];
                dst[o] = (byte)c; dst[o + 1] = (byte)(c >> 8); dst[o + 2] = (byte)(c >> 16); dst[o + 3] = (byte)(c >> 24);
                o += 4;
            }
        }
    }
}
