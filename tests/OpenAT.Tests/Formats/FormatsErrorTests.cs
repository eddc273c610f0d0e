/*
 * Runs every reader on broken input built from FormatsJobTests' builders and expects
 * InvalidDataException. Two further tests check the lenient paths: a GLIB entry whose offset lies
 * past the data is dropped, and a pool run that needs an absent base pool decodes as zeros unless
 * decoding is strict.
 */
using OpenAT.Formats;
using OpenAT.Formats.Midi;
using Xunit;
using static OpenAT.Tests.Formats.FormatsJobTests;

namespace OpenAT.Tests.Formats;

/// <summary>The readers' checks on broken input.</summary>
public class FormatsErrorTests
{
    public static TheoryData<string, byte[]> BrokenFiles()
    {
        // Each broken pool differs from a good one in one place: its first int is set to -1, the
        // int at offset 28 that Pool writes as 1 is raised to 1000, or the file is cut to 60
        // bytes.
        var pool = Pool(0);
        var negativePool = (byte[])pool.Clone();
        BitConverter.GetBytes(-1).CopyTo(negativePool, 0);
        var hugeEntryCount = (byte[])pool.Clone();
        BitConverter.GetBytes(1000).CopyTo(hugeEntryCount, 28);
        var smkZeroWidth = Smk(width: 0);
        return new TheoryData<string, byte[]>
        {
            { "gli", new Bin().Ascii("GLIX", 64).ToArray() },
            { "pool", new byte[20] },
            { "pool", negativePool },
            { "pool", hugeEntryCount },
            { "pool", pool[..60] },
            { "ilbm", new Bin().Ascii("RIFF").I32(4).Ascii("ILBM").ToArray() },
            { "ilbm", Form("ILBM", Bmhd(4, 2, 2, 0)) },
            { "mcf", new byte[43] },
            { "mcf", Mcf(headerSize: 4000) },
            { "smk", Smk()[..103] },
            { "smk", Smk(magic: "SMK3") },
            { "smk", smkZeroWidth },
            { "smk", Smk(treeSizeExtra: 1000) },
            { "text", new Bin().Ascii("XTRLE").I32(4).U8(4).ToArray() },        // run cut off
            { "text", new Bin().Ascii("XTRLE").I32(4).U8(0, 65).ToArray() },    // zero run
            { "text", new Bin().Ascii("XTRLE").I32(4).U8(3, 65).ToArray() },    // short
            { "bank", new Bin().Ascii("FORM").I32(4).Ascii("sfbk").ToArray() },
            { "bank", Bin.List("RIFF", "WAVE") },
            { "bank", Sf2(withPdta: false) },
            { "bank", Dls(withWaves: false) },
        };
    }

    [Theory]
    [MemberData(nameof(BrokenFiles))]
    public void BrokenFile_IsRejected(string kind, byte[] data)
    {
        Action read = kind switch
        {
            "gli" => () => new GliLibrary(data),
            "pool" => () => new HLinePool(data),
            "ilbm" => () => IlbmImage.Parse(data),
            "mcf" => () => McfFont.Parse(data),
            "smk" => () => SmackerVideo.Open(data),
            "text" => () => TextResource.Parse(data),
            _ => () =>
            {
                // SoundBank loads from a path, so the bytes go to a temp file, which is deleted
                // even when loading throws.
                string path = TempFile(data);
                try { SoundBank.Load(path); }
                finally { File.Delete(path); }
            },
        };

        Assert.Throws<InvalidDataException>(read);
    }

    [Fact]
    public void Gli_EntryPointingPastTheEnd_IsLeftOut()
    {
        // The 34-byte header is followed by a count of 2 and 42, where the two 17-byte entries
        // start. GONE's offset 5000 lies past the data, while HERE's 76 = 42 + 2 × 17 is where the
        // image header right after the entries begins.
        var b = new Bin().Ascii("GLIB", 34).I32(2).I32(42)
            .I32(17).U8(1).Ascii("GONE", 8).I32(5000)
            .I32(17).U8(1).Ascii("HERE", 8).I32(76);
        GliImage(b, 1, 1, 2, 16);
        b.U16(0x1234);

        var lib = new GliLibrary(b.ToArray());

        Assert.False(lib.Contains("GONE"));
        Assert.Null(lib.Get("GONE"));
        Assert.Equal(new ushort[] { 0x1234 }, lib.Get("HERE")!.Pixels);
    }

    [Fact]
    public void HLinePool_RunIntoMissingBasePool_SkippedOrStrict()
    {
        // Without a base pool, row 1's five indices can't be fetched: CanResolve is false, the
        // lenient decode leaves the row's six indices at 0, and strict decoding throws.
        var pool = new HLinePool(Pool(HLinePool.RefBase1));
        var e = pool.Find("ab")!;

        Assert.False(pool.CanResolve(e));
        Assert.Equal(new byte[6], pool.DecodeIndices(e)[6..]);
        Assert.Throws<InvalidDataException>(() => pool.Decode(e, strict: true));

        var withBase = new HLinePool(Pool(HLinePool.RefBase1), base1: new HLinePool(Pool(HLinePool.RefOwn)));
        Assert.Equal(new byte[] { 3, 4, 5, 1, 2, 0 }, withBase.DecodeIndices(withBase.Find("ab")!)[6..]);
    }
}
