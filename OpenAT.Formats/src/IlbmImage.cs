/*
 * Parses an IFF FORM image into 8-bit palette indices plus a palette. One pass over the chunks
 * records the BMHD size, plane, masking and compression fields, the CMAP colors and a copy of
 * BODY. Row layout is only worked out after the loop, so chunk order does not matter. The body is
 * unpacked when compressed, then each row is converted: PBM rows are copied directly, while ILBM
 * pixels are built bit by bit from the planes.
 */
using System;
using System.IO;

namespace OpenAT.Formats;

/// <summary>
/// IFF images: ILBM (interleaved bitmap) and PBM (chunky).
///
/// The ILBM body is planar: plane after plane within each row, every
/// plane row padded to a whole 16-bit word. Decoded to chunky 8-bit
/// indices here.
/// </summary>
public sealed class IlbmImage
{
    public int Width, Height;
    /// <summary>Color per index: red in the low byte, then green, blue, alpha 0xFF.</summary>
    public uint[] Palette = new uint[256];
    /// <summary>width*height, palette index, top-left first.</summary>
    public byte[] Indices = null!;

    public static IlbmImage Parse(byte[] d)
    {
        if (d.Length < 12 || d[0] != 'F' || d[1] != 'O' || d[2] != 'R' || d[3] != 'M')
            throw new InvalidDataException("not IFF");
        // The form type sits at bytes 8-10; anything other than PBM is decoded as planar ILBM.
        bool pbm = d[8] == 'P' && d[9] == 'B' && d[10] == 'M';

        var img = new IlbmImage();
        // These defaults apply when BMHD does not set them: 8 planes, no masking, no compression.
        int planes = 8, compression = 0, masking = 0;
        byte[]? body = null;

        int p = 12;
        while (p + 8 <= d.Length)
        {
            string id = "" + (char)d[p] + (char)d[p + 1] + (char)d[p + 2] + (char)d[p + 3];
            int size = BE32(d, p + 4);
            int s = p + 8;
            switch (id)
            {
                case "BMHD":
                    img.Width = BE16(d, s);
                    img.Height = BE16(d, s + 2);
                    planes = d[s + 8];
                    masking = d[s + 9];
                    compression = d[s + 10];
                    break;
                case "CMAP":
                    for (int i = 0; i < size / 3 && i < 256; i++)
                        img.Palette[i] = (uint)(d[s + i * 3] | (d[s + i * 3 + 1] << 8)
                                                | (d[s + i * 3 + 2] << 16) | 0xFF000000u);
                    break;
                case "BODY":
                    body = new byte[Math.Min(size, d.Length - s)];
                    Buffer.BlockCopy(d, s, body, 0, body.Length);
                    break;
            }
            // Chunk data is padded to even length, so an odd size skips one pad byte; a size of 5
            // advances p by 8+5+1 = 14.
            p = s + size + (size & 1);
        }
        if (body == null || img.Width <= 0)
            throw new InvalidDataException("IFF without BODY/BMHD");

        int rowBytes = ((img.Width + 15) / 16) * 2;          // padded to a word
        // An ILBM row holds one padded row per plane, plus one for a mask plane when masking is 1.
        // For width 320 with 5 planes, rowBytes is 40 and the stride is 200. PBM rows are the
        // width rounded up to even.
        int rowStride = pbm ? img.Width + (img.Width & 1) : rowBytes * (planes + (masking == 1 ? 1 : 0));
        // Compression 1 is unpacked to exactly stride*height bytes.
        var raw = compression == 1 ? Unpack(body, rowStride * img.Height) : body;

        img.Indices = new byte[img.Width * img.Height];
        for (int y = 0; y < img.Height; y++)
        {
            int row = y * rowStride;
            if (pbm)
            {
                // A chunky row, just padded to an even width.
                Buffer.BlockCopy(raw, row,
                    img.Indices, y * img.Width,
                    Math.Min(img.Width, Math.Max(0, raw.Length - row)));
                continue;
            }
            for (int x = 0; x < img.Width; x++)
            {
                int v = 0;
                for (int pl = 0; pl < planes; pl++)
                {
                    // Pixel x sits in byte x>>3 of each plane row, most significant bit first, and
                    // plane pl supplies bit pl of the index. The mask plane is never read because
                    // pl stays below planes.
                    int bi = row + pl * rowBytes + (x >> 3);
                    if (bi < raw.Length && (raw[bi] & (0x80 >> (x & 7))) != 0)
                        v |= 1 << pl;
                }
                img.Indices[y * img.Width + x] = (byte)v;
            }
        }
        return img;
    }

    /// <summary>
    /// A control byte n of 0..127 copies n+1 literal bytes, and -127..-1 repeats the next byte -n+1
    /// times; -128 does nothing. For example, FE 07 writes 07 three times. Output stops at size,
    /// and bytes that input never reaches stay zero.
    /// </summary>
    static byte[] Unpack(byte[] src, int size)
    {
        var dst = new byte[size];
        int i = 0, o = 0;
        while (o < size && i < src.Length)
        {
            sbyte n = (sbyte)src[i++];
            if (n >= 0)
            {
                for (int c = n + 1; c > 0 && o < size && i < src.Length; c--)
                    dst[o++] = src[i++];
            }
            else if (n != -128)
            {
                int c = -n + 1;
                byte b = i < src.Length ? src[i++] : (byte)0;
                while (c-- > 0 && o < size)
                    dst[o++] = b;
            }
        }
        return dst;
    }

    static int BE32(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
    static int BE16(byte[] d, int o) => (d[o] << 8) | d[o + 1];

    /// <summary>RGBA 8-bit, fully opaque.</summary>
    public byte[] ToRgba()
    {
        var rgba = new byte[Width * Height * 4];
        for (int i = 0; i < Indices.Length; i++)
        {
            uint c = Palette[Indices[i]];
            rgba[i * 4] = (byte)c;
            rgba[i * 4 + 1] = (byte)(c >> 8);
            rgba[i * 4 + 2] = (byte)(c >> 16);
            rgba[i * 4 + 3] = 255;
        }
        return rgba;
    }
}
