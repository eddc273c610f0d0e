using System;
using System.IO;

namespace OpenAT.Formats;

/// <summary>
/// Run-length packed resources. A packed file starts with the magic "XTRLE",
/// then the unpacked length as a little-endian u32, then (count, byte) pairs:
/// each pair stands for count (1..255) copies of byte.
///
/// ```
///   packed := "XTRLE" u32 unpackedLength (u8 count u8 value)*
/// ```
/// Anything without the magic is not packed and is used as it is.
/// </summary>
public static class XtRle
{
    static readonly byte[] Magic = { (byte)'X', (byte)'T', (byte)'R', (byte)'L', (byte)'E' };
    const int HeaderSize = 9;

    static bool IsPacked(byte[] raw)
    {
        if (raw == null || raw.Length < HeaderSize)
            return false;
        for (int i = 0; i < Magic.Length; i++)
            if (raw[i] != Magic[i])
                return false;
        return true;
    }

    /// <summary>The unpacked bytes of a packed resource; any other data comes back unchanged.</summary>
    public static byte[] DecodeIfPacked(byte[] raw)
    {
        if (!IsPacked(raw))
            return raw;
        int length = BitConverter.ToInt32(raw, Magic.Length);
        if (length < 0)
            throw new InvalidDataException("XT RLE: bad unpacked length " + length);
        var dst = new byte[length];
        int o = 0;
        for (int i = HeaderSize; i < raw.Length; i += 2)
        {
            if (i + 1 >= raw.Length)
                throw new InvalidDataException("XT RLE: run cut off at " + i);
            int count = raw[i];
            if (count == 0 || o + count > length)
                throw new InvalidDataException("XT RLE: bad run of " + count + " at " + i);
            dst.AsSpan(o, count).Fill(raw[i + 1]);
            o += count;
        }
        if (o != length)
            throw new InvalidDataException("XT RLE: " + o + " of " + length + " bytes unpacked");
        return dst;
    }
}
