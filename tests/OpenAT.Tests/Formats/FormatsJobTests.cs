/*
 * Builds a small file for each reader in memory (GLIB images, a line pool, IFF pictures, a font,
 * raw PCM, a Smacker clip, packed text, SF2 and DLS banks, a game folder with a CSV table) and
 * checks what the reader returns. The builders are internal static and take parameters, so
 * FormatsErrorTests can reuse them and break single fields.
 */
using OpenAT.Formats;
using OpenAT.Formats.Midi;
using Xunit;

namespace OpenAT.Tests.Formats;

/// <summary>One test per Formats job (F1..F9), each on a small file built here.</summary>
public class FormatsJobTests
{
    // F1 -------------------------------------------------------------------------------
    /// <summary>GLIB image header (76 bytes): skip, size, w, h, depth@24, masks@32..40 (0 = default).</summary>
    internal static void GliImage(Bin b, int w, int h, int size, int depth)
        => b.I32(0).I32(size).I32(w).I32(h).I32(0).I32(0).I32(depth).I32(0).I32(0).I32(0).I32(0).Ascii("", 32);

    [Fact]
    public void F1_GliLibrary_ReadsSixteenBitAndConvertsTrueColour()
    {
        // The entries start at 42 and take 17 bytes each, so the first image header lands at 76;
        // the second follows that 76-byte header and its 12 pixel bytes, at 76 + 76 + 12 = 164.
        int img1 = 42 + 2 * 17, img2 = img1 + 76 + 12;
        var b = new Bin().Ascii("GLIB", 34).I32(2).I32(42)
            .I32(17).U8(1).Ascii("SIXTEEN", 8).I32(img1)
            .I32(17).U8(1).Ascii("TRUE", 8).I32(img2);
        // 2x2 at 16 bits, rows padded to a pitch of 6 bytes
        GliImage(b, 2, 2, 12, 16);
        // Row 0 is 0xF800, 0, then the pad word 0xFFFF; row 1 is 0x07E0, 0x001F, then pad 0xFFFF.
        // The expected Pixels therefore hold only the four real values.
        b.U16(0xF800).U16(0).U16(0xFFFF).U16(0x07E0).U16(0x001F).U16(0xFFFF);
        // 1x2 at 24 bits, bytes B G R: orange, then black
        GliImage(b, 1, 2, 6, 24);
        // Pixel 0 is B=0x00, G=0x80, R=0xFF, so RGB (255, 128, 0); pixel 1 is black.
        b.U8(0x00, 0x80, 0xFF, 0, 0, 0);

        var lib = new GliLibrary(b.ToArray(), "test.gli");

        Assert.Equal(2, lib.Entries.Count);
        // The entry was written as SIXTEEN, so this lookup succeeds regardless of case.
        var six = lib.Get("sixteen")!;
        Assert.Equal(new ushort[] { 0xF800, 0, 0x07E0, 0x001F }, six.Pixels);
        Assert.Equal(new ushort[] { Bitmap16.FromRgb(255, 128, 0), 0 }, lib.Get("TRUE")!.Pixels);
        // This matches 5-6-5 packing: red 255 >> 3 = 31 at bit 11 gives 0xF800, green 128 >> 2 =
        // 32 at bit 5 gives 0x0400, and blue 0 adds nothing, for a total of 0xFC00.
        Assert.Equal(0xFC00, Bitmap16.FromRgb(255, 128, 0));
        // With markTransparent, pixel value 0 gets alpha 0, so the second pixel reads 0, 0, 0, 0.
        // Without it, that same alpha byte (index 7) is 255.
        var rgba = six.ToRgba(markTransparent: true);
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 0, 0 }, rgba[..8]);
        Assert.Equal(255, six.ToRgba(markTransparent: false)[7]);
    }

    // F2 -------------------------------------------------------------------------------
    internal static byte[] Pool(int selector)
    {
        // Row 1's run is a single int: selector << 28 puts the pool choice in the top four bits,
        // and the low bits (0) give where in that pool the five indices start. The trailing bytes
        // 3, 4, 5, 1, 2 are the pool those indices come from when the selector is RefOwn.
        var b = new Bin().I32(5).I32(5).I32(0).I32(0).I32(0).I32(0).I32(0)
            .I32(1).I32(1)
            .Raw(BitConverter.GetBytes(HLinePool.IdFromName("ab"))).I32(6).I32(2)
            .I32(2).I32(2)
            .U8(1, 2).I32(0x0201)                 // row 0: inline run at x=1: indices 1, 2
            .U8(0, 5).I32(selector << 28)         // row 1: five indices from a pool at 0
            .I32(2).I32(2).U8(1, 1)
            .U8(3, 4, 5, 1, 2);
        // A 256-entry palette of 16-bit colours follows the runs; index 5 and every other unset
        // entry stay 0.
        var pal = new ushort[256];
        pal[1] = 0xF800; pal[2] = 0x07E0; pal[3] = 0x001F; pal[4] = 0x0020;
        foreach (var c in pal) b.U16(c);
        return b.ToArray();
    }

    [Fact]
    public void F2_HLinePool_DecodesInlineAndPooledRuns()
    {
        var pool = new HLinePool(Pool(HLinePool.RefOwn), "test.pool");

        var bmp = pool.Decode("ab")!;

        // Row 0 is clear at x=0, then indices 1 and 2 give 0xF800 and 0x07E0 with bit 5 cleared
        // (0x07C0). Row 1 reads pool bytes 3, 4, 5, 1, 2 as 0x001F, 0x0020, index 5's 0 shown as
        // 0x0020, 0xF800 and 0x07C0, and x=5 is left clear.
        Assert.Equal((6, 2), (bmp.Width, bmp.Height));
        // 0 stays clear; bit 5 is dropped, and a colour left at 0 shows as 0x0020
        Assert.Equal(new ushort[] { 0, 0xF800, 0x07C0, 0, 0, 0, 0x001F, 0x0020, 0x0020, 0xF800, 0x07C0, 0 }, bmp.Pixels);
    }

    // F3 -------------------------------------------------------------------------------
    internal static byte[] Iff(string id, params byte[] body)
    {
        // IFF sizes are big-endian, so the length is written byte by byte from the top rather than
        // through I32. An odd body gets a pad byte that the size does not count.
        var b = new Bin().Ascii(id).U8(body.Length >> 24, body.Length >> 16, body.Length >> 8, body.Length).Raw(body);
        if ((body.Length & 1) != 0) b.U8(0);
        return b.ToArray();
    }

    /// <summary>
    /// The FORM body is the type id followed by the chunks laid end to end.
    /// </summary>
    internal static byte[] Form(string type, params byte[][] chunks)
        => Iff("FORM", new Bin().Ascii(type).Raw(chunks.SelectMany(c => c).ToArray()).ToArray());

    /// <summary>BMHD: width, height (big-endian), planes @8, masking @9, compression @10.</summary>
    internal static byte[] Bmhd(int w, int h, int planes, int compression, int masking = 0)
        => Iff("BMHD", 0, (byte)w, 0, (byte)h, 0, 0, 0, 0, (byte)planes, (byte)masking, (byte)compression, 0, 0, 0, 1, 1, 0, (byte)w, 0, (byte)h);

    [Fact]
    public void F3_Ilbm_UnpacksPlanarRows()
    {
        // ByteRun trace: 0x03 starts a literal of 4 bytes. Plane 0 is 0x50 (bits 0101) and plane 1
        // is 0x30 (0011), so index = p0 + 2 × p1 gives 0, 1, 2, 3. Then 0xFD (-3) repeats the next
        // byte 1 + 3 = 4 times, which makes both planes of row 1 zero.
        var data = Form("ILBM",
            Bmhd(4, 2, 2, 1),
            Iff("CMAP", 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255),
            // row 0 (indices 0 1 2 3): a literal of four bytes; row 1 (all 0): a run of four zeros
            Iff("BODY", 0x03, 0x50, 0x00, 0x30, 0x00, 0xFD, 0x00));

        var img = IlbmImage.Parse(data);

        Assert.Equal(new byte[] { 0, 1, 2, 3, 0, 0, 0, 0 }, img.Indices);
        // Index 1 maps to the second CMAP triple, 255, 0, 0, with alpha 255.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, img.ToRgba()[4..8]);

        // masking 1: each row carries a mask plane after its bit planes (rows 0 1 2 3, then 3 2 1 0)
        var masked = Form("ILBM", Bmhd(4, 2, 2, 0, masking: 1),
            Iff("BODY", 0x50, 0x00, 0x30, 0x00, 0xF0, 0x00, 0xA0, 0x00, 0xC0, 0x00, 0xF0, 0x00));
        // Uncompressed, each row is plane 0, plane 1, then the mask, two bytes each. Row 1's 0xA0
        // (1010) and 0xC0 (1100) give 1+2, 0+2, 1+0, 0+0 = 3, 2, 1, 0, and the 0xF0 mask bytes
        // never reach Indices.
        Assert.Equal(new byte[] { 0, 1, 2, 3, 3, 2, 1, 0 }, IlbmImage.Parse(masked).Indices);
    }

    [Fact]
    public void Ilbm_PbmRowsSkipTheirPadByte()
    {
        // PBM rows are one byte per pixel, and a 3-pixel row is padded to an even 4 bytes, so the
        // 0 after each row is skipped.
        var data = Form("PBM ", Bmhd(3, 2, 8, 0), Iff("BODY", 1, 2, 3, 0, 4, 5, 6, 0));

        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, IlbmImage.Parse(data).Indices);
    }

    // F4 -------------------------------------------------------------------------------
    internal static byte[] Mcf(int headerSize = 44, int displaySize = 8)
    {
        // The fields written before the glyph cells total 10 + 8 + 10 + 8 + 8 = 44 bytes, which is
        // the default headerSize. The error tests set 4000 to point past the file. The palette's
        // second entry is B 0x10, G 0x20, R 0x30, which reads back as 0xFF102030.
        var b = new Bin().U16(headerSize).U16(0).U16(1).U16(2).U16(2).Ascii("", 8)
            .U16(2).U16(0).U16('A').U16('B').U16(0).I32(displaySize).I32(8).Ascii("", 8)
            .U8(1, 0, 0, 1, 0, 0, 0, 0)              // cells A and B (B has no ink)
            .U8(0, 0, 0, 0, 0x10, 0x20, 0x30, 0);    // palette: clear, then B G R
        // A 256-byte table indexed by character code gives 'A' an advance of 3; a second, zeroed
        // 256-byte table follows it.
        var widths = new byte[256];
        widths['A'] = 3;
        return b.Raw(widths).Raw(new byte[256]).ToArray();
    }

    [Fact]
    public void F4_McfFont_ReadsGlyphsWidthsAndFallsBackToBaseLetter()
    {
        var font = McfFont.Parse(Mcf());

        Assert.Equal(1, font.GlyphPixel('A', 1, 1));
        Assert.Equal(0, font.GlyphPixel('A', 1, 0));
        Assert.Equal(0xFF102030u, font.Palette[1]);
        Assert.Equal(3, font.Advance('A'));
        Assert.False(font.HasGlyph('Ä'));
        font.BaseLetterFallback = true;
        Assert.True(font.HasGlyph('Ä'));
        // With the fallback on, 'Ä' borrows 'A', so "AÄ" measures 3 + 3 = 6.
        Assert.Equal(6, font.MeasureWidth("AÄ"));
    }

    // F5 -------------------------------------------------------------------------------
    [Fact]
    public void F5_RawSound_IsSigned16BitLittleEndian()
    {
        // Seven bytes make three little-endian samples, and the odd last byte is dropped. Each
        // sample is divided by 32768: 0x8000 = -32768 gives -1, 0x7FFF gives 32767/32768, and
        // 0x4000 = 16384 gives 0.5.
        var pcm = RawSound.ToFloat(new byte[] { 0x00, 0x80, 0xFF, 0x7F, 0x00, 0x40, 0x11 });

        Assert.Equal(new[] { -1f, 32767 / 32768f, 0.5f }, pcm);
    }

    // F6 -------------------------------------------------------------------------------
    /// <summary>Bits written LSB first, as the Smacker bit reader takes them.</summary>
    sealed class Bits
    {
        readonly List<byte> _b = new();
        int _n;
        public Bits Put(int value, int count = 1)
        {
            for (int i = 0; i < count; i++, _n++)
            {
                // A fresh zero byte is added whenever the bit count reaches a multiple of 8.
                if ((_n & 7) == 0) _b.Add(0);
                // Bit i of value goes to bit (_n mod 8) of the last byte, so every value is stored
                // low bit first.
                if (((value >> i) & 1) != 0) _b[^1] |= (byte)(1 << (_n & 7));
            }
            return this;
        }
        public byte[] ToArray() => _b.ToArray();
    }

    /// <summary>
    /// A 4x4 one-frame SMK2: empty MMAP/MCLR/FULL trees and a TYPE tree whose only leaf
    /// is 0x2A03 (a solid block of colour 0x2A); the frame sets palette entry 0x2A and
    /// carries four 8-bit mono samples.
    /// </summary>
    internal static byte[] Smk(string magic = "SMK2", int width = 4, int treeSizeExtra = 0)
    {
        // The two 8-bit leaves, 0x03 in the low-byte tree and 0x2A in the high-byte tree, together
        // form the single TYPE value 0x2A03.
        var trees = new Bits().Put(0).Put(0).Put(0)
            .Put(1).Put(1).Put(0).Put(0x03, 8).Put(0)   // type tree, low byte tree: one leaf
            .Put(1).Put(0).Put(0x2A, 8).Put(0)          // high byte tree: one leaf
            .Put(0x0101, 16).Put(0x0202, 16).Put(0x0303, 16)
            .Put(0).Put(0).ToArray();
        var frame = new Bin()
            .U8(2, 0x80 | 41, 0x3F, 0x00, 0x20, 0xFF, 0xFF, 0xFF)   // palette: skip 42, one colour
            .I32(8).U8(128, 255, 0, 128)                          // audio track 0
            .U8(0, 0, 0, 0).ToArray();                            // video (no bits needed)
        // The 100 after the frame count comes out as a FrameRate of 1000 / 100 = 10.0.
        // treeSizeExtra inflates the declared tree size beyond the bits actually written, and the
        // error tests use 1000. The audio word's low bits carry the 22050 that AudioTracks[0]
        // reports.
        var b = new Bin().Ascii(magic).I32(width).I32(4).I32(1).I32(100).I32(0)
            .I32(16).Raw(new byte[24])
            .I32(trees.Length + treeSizeExtra).Raw(new byte[16])
            .I32(0x40000000 | 22050).Raw(new byte[24]).I32(0)
            .I32(frame.Length | 1).U8(0x03)
            .Raw(trees).Raw(frame);
        return b.ToArray();
    }

    [Fact]
    public void F6_Smacker_DecodesFramePaletteAndAudio()
    {
        var smk = SmackerVideo.Open(Smk());

        Assert.Equal((4, 4, 1, 10.0), (smk.Width, smk.Height, smk.FrameCount, smk.FrameRate));
        Assert.True(smk.HasAudio);
        Assert.Equal((22050, 8, 1), (smk.AudioTracks[0].SampleRate, smk.Bits, smk.Channels));
        Assert.True(smk.DecodeNextFrame());
        Assert.All(smk.Indices, i => Assert.Equal(0x2A, i));
        Assert.True(smk.PaletteChanged);
        var rgba = new byte[64];
        smk.ToRgba(rgba, flipY: false);
        // The colour bytes are 6-bit values scaled to 8: 0x3F (63) becomes 255 and 0x20 (32)
        // becomes 130, which is 0x82.
        Assert.Equal(new byte[] { 0xFF, 0x00, 0x82, 0xFF }, rgba[..4]);
        // 8-bit samples are unsigned around 128, then shifted up 8 bits: 128 gives 0, 255 gives
        // 127 << 8, and 0 gives -128 << 8.
        Assert.Equal(new short[] { 0, 127 << 8, -128 << 8, 0 }, smk.LastAudio);
        Assert.False(smk.DecodeNextFrame());
    }

    // F7 -------------------------------------------------------------------------------
    internal static byte[] Pack(byte[] plain)
    {
        // Packs the bytes as pairs of run length and value, with runs capped at 255, after "XTRLE"
        // and the unpacked length. For example, "aaab" becomes 3, 'a', 1, 'b'.
        var b = new Bin().Ascii("XTRLE").I32(plain.Length);
        for (int i = 0; i < plain.Length;)
        {
            int n = 1;
            while (i + n < plain.Length && plain[i + n] == plain[i] && n < 255) n++;
            b.U8(n, plain[i]);
            i += n;
        }
        return b.ToArray();
    }

    [Fact]
    public void F7_TextResource_PackedOrPlain_SelectsLanguage()
    {
        // The expected results show a 0xB5 at a line's end joining it to the next line with
        // TextEncoding.LineBreak. The "// note" comment and the trailing 0x1A do not appear in the
        // text.
        var plain = System.Text.Encoding.Latin1.GetBytes(
            "// header\r\n>400\r\n>>1\r\n  D::Hallo E::Hello\r\n>>2\r\n  eins\xB5\r\n  zwei    // note\r\n>GRAF\r\n>>7\r\n  x\x1A");
        var packed = Pack(plain);

        foreach (var raw in new[] { plain, packed })
        {
            var t = TextResource.Parse(raw);
            Assert.Equal(3, t.Count);
            t.Lang = TextResource.Language.German;
            Assert.Equal("Hallo", t.Get(400, 1));
            t.Lang = TextResource.Language.French;     // no F:: segment: English
            Assert.Equal("Hello", t.Get(400, 1));
            Assert.Equal("eins" + TextEncoding.LineBreak + "zwei", t.Get(400, 2));
            Assert.Equal("x", t.Get("GRAF", 7));
        }
        // Input that isn't packed comes back as the very same array.
        Assert.Same(plain, XtRle.DecodeIfPacked(plain));
    }

    // F8 -------------------------------------------------------------------------------
    /// <summary>One cycle of a sine: 100 samples, played at 44000 Hz it is 440 Hz (key 69).</summary>
    static byte[] SineCycle()
    {
        var b = new Bin();
        // Each sample is 16000 × sin, rounded; the short-to-ushort cast keeps the signed bit
        // pattern for U16.
        for (int i = 0; i < 100; i++) b.U16((ushort)(short)Math.Round(16000 * Math.Sin(2 * Math.PI * i / 100)));
        return b.ToArray();
    }

    internal static byte[] Sf2(bool withPdta = true)
    {
        // Each sample header is 46 bytes: a 20-byte name, start 0, end 100, loop 0 to 100, rate
        // 44000, key 69, correction 0, link 0 and type 1. "EOS" padded to 46 bytes ends the list.
        var shdr = new Bin().Ascii("sine", 20).I32(0).I32(100).I32(0).I32(100).I32(44000).U8(69, 0).U16(0).U16(1)
            .Ascii("EOS", 46).ToArray();
        // In SoundFont terms, pgen generator 41 points the preset at instrument 0. In igen,
        // generator 54 = 1 loops the sample and generator 53 = 0 picks sample 0.
        var pdta = Bin.List("LIST", "pdta",
            Bin.Chunk("phdr", new Bin().Ascii("preset", 20).U16(0).U16(0).U16(0).I32(0).I32(0).I32(0)
                .Ascii("EOP", 20).U16(0).U16(0).U16(1).I32(0).I32(0).I32(0).ToArray()),
            Bin.Chunk("pbag", new Bin().U16(0).U16(0).U16(1).U16(0).ToArray()),
            Bin.Chunk("pgen", new Bin().U16(41).U16(0).U16(0).U16(0).ToArray()),
            Bin.Chunk("inst", new Bin().Ascii("inst", 20).U16(0).Ascii("EOI", 20).U16(1).ToArray()),
            Bin.Chunk("ibag", new Bin().U16(0).U16(0).U16(2).U16(0).ToArray()),
            Bin.Chunk("igen", new Bin().U16(54).U16(1).U16(53).U16(0).U16(0).U16(0).ToArray()),
            Bin.Chunk("shdr", shdr));
        return Bin.List("RIFF", "sfbk",
            Bin.List("LIST", "INFO", Bin.Chunk("INAM", new Bin().Ascii("test", 6).ToArray())),
            Bin.List("LIST", "sdta", Bin.Chunk("smpl", SineCycle())),
            withPdta ? pdta : Array.Empty<byte>());
    }

    internal static byte[] Dls(bool withWaves = true)
    {
        // The region spans keys and velocities 0 to 127. wsmp sets unity note 69 and one loop over
        // all 100 samples. wlnk ties the region to pool cue 0.
        var region = Bin.List("LIST", "rgn ",
            Bin.Chunk("rgnh", new Bin().U16(0).U16(127).U16(0).U16(127).U16(0).U16(0).ToArray()),
            Bin.Chunk("wsmp", new Bin().I32(20).U16(69).U16(0).I32(0).I32(0).I32(1).I32(16).I32(0).I32(0).I32(100).ToArray()),
            Bin.Chunk("wlnk", new Bin().U16(0).U16(0).I32(1).I32(0).ToArray()));
        var ins = Bin.List("LIST", "ins ",
            Bin.Chunk("insh", new Bin().I32(1).I32(0).I32(0).ToArray()),
            Bin.List("LIST", "lrgn", region),
            Bin.List("LIST", "INFO", Bin.Chunk("INAM", new Bin().Ascii("sine", 6).ToArray())));
        // The format is PCM, one channel, 44000 Hz, 88000 bytes per second (44000 × 2-byte
        // blocks), at 16 bits.
        var wave = Bin.List("LIST", "wave",
            Bin.Chunk("fmt ", new Bin().U16(1).U16(1).I32(44000).I32(88000).U16(2).U16(16).ToArray()),
            Bin.Chunk("data", SineCycle()));
        return Bin.List("RIFF", "DLS ",
            Bin.Chunk("colh", new Bin().I32(1).ToArray()),
            Bin.List("LIST", "lins", ins),
            Bin.Chunk("ptbl", new Bin().I32(8).I32(1).I32(0).ToArray()),
            withWaves ? Bin.List("LIST", "wvpl", wave) : Array.Empty<byte>());
    }

    internal static string TempFile(byte[] data)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Strikes the key at full velocity and renders 22050 interleaved stereo frames, which is half
    /// a second at the synth's 44100 Hz.
    /// </summary>
    static (float Rms, int Rises) Play(MidiSynth synth, int channel, int key)
    {
        synth.NoteOn(channel, key, 127);
        var buf = new float[2 * 22050];
        synth.Render(buf, 22050);
        double sum = 0;
        int rises = 0;
        // The count starts at frame 2000 to leave out the note's onset. Only the left channel
        // (even indices) is read, and upward zero crossings are counted as cycles.
        for (int i = 2000; i < 22050; i++)
        {
            sum += buf[2 * i] * buf[2 * i];
            if (buf[2 * i - 2] < 0 && buf[2 * i] >= 0) rises++;
        }
        return ((float)Math.Sqrt(sum / 20050), rises);
    }

    [Theory]
    [InlineData("sf2")]
    [InlineData("dls")]
    [InlineData("builtin")]
    public void F8_SoundBank_RendersKey69At440Hz(string kind)
    {
        SoundBank bank = null;
        if (kind != "builtin")
        {
            string path = TempFile(kind == "sf2" ? Sf2() : Dls());
            try { bank = SoundBank.Load(path); }
            finally { File.Delete(path); }
            Assert.Equal(kind.ToUpperInvariant(), bank.Kind);
            Assert.Single(bank.Instruments);
        }
        // A null bank, as in the builtin case, makes the synth use its built-in sounds.
        var synth = new MidiSynth(bank, 44100);

        var (rms, rises) = Play(synth, 0, 69);

        Assert.True(rms > 0.005f, "silent: " + rms);
        // 20050 frames at 44100 Hz hold 200 cycles of 440 Hz
        Assert.InRange(rises, 196, 204);
        // a key released under the pedal stops once controllers are reset
        synth.Process(0xB0, 64, 127);
        synth.Process(0x80, 69, 0);
        synth.Process(0xB0, 121, 0);
        synth.Render(new float[2 * 44100], 44100);
        Assert.Equal(0, synth.ActiveVoiceCount);
        // The built-in sounds also have to produce sound for key 38 on the drum channel.
        if (kind == "builtin")
            Assert.True(Play(new MidiSynth(null, 44100), MidiSynth.DrumChannel, 38).Rms > 0.005f);
    }

    // F9 -------------------------------------------------------------------------------
    [Fact]
    public void F9_CsvTableFromInstall()
    {
        string root = Path.Combine(Path.GetTempPath(), "openat-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "DATA"));
        try
        {
            File.WriteAllBytes(Path.Combine(root, "DATA", "City.CSV"), System.Text.Encoding.Latin1.GetBytes(
                "id;name;rate;frames\r\n1;M\xFCnchen ; 12x;a b;c\r\n\r\n2;Rom;-3.5e1;\n"));
            var install = new GameInstall(root);

            Assert.True(install.Exists("data/city.csv"));
            Assert.False(install.Exists("data/routen.csv"));
            Assert.Null(install.Find("gli/city.csv"));
            var t = CsvTable.Parse(install.ReadAllBytes("data\\city.csv"), true, true);

            Assert.Equal(2, t.Rows.Count);
            // Cells keep their spaces ("München "). Atoi reads " 12x" as 12, and Atof reads
            // "-3.5e1" as -35. RestOfLine returns everything after the third ';'. A cell index
            // past the row gives "".
            Assert.Equal("München ", t.Rows[0][1]);
            Assert.Equal(12, CsvTable.Atoi(t.Rows[0][2]));
            Assert.Equal(-35.0, CsvTable.Atof(t.Rows[1][2]));
            Assert.Equal("a b;c", CsvTable.RestOfLine(t.Lines[0], 3));
            Assert.Equal("", CsvTable.Cell(t.Rows[1], 9));
            // Clearing either flag yields 3 rows instead of 2 from the same header line, two data
            // lines and one empty line.
            Assert.Equal(3, CsvTable.Parse(install.ReadAllBytes("data/city.csv"), false, true).Rows.Count);
            Assert.Equal(3, CsvTable.Parse(install.ReadAllBytes("data/city.csv"), true, false).Rows.Count);
            Assert.Throws<FileNotFoundException>(() => install.ReadAllBytes("data/clan.csv"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
