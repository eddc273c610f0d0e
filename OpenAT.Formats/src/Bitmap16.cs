namespace OpenAT.Formats;

/// <summary>
/// A 16-bit image as the GLI libraries and line pools deliver it: row-major
/// pixels, RGB565 (red in the top five bits, then six bits green, five bits
/// blue). The value 0 is clear (transparent); opaque black is kept off 0 by
/// the low green bit (see <see cref="HLinePool.DisplayColor"/>).
/// </summary>
public sealed class Bitmap16
{
    public int Width { get; }
    public int Height { get; }
    public ushort[] Pixels { get; }

    /// <summary>The pixel at column x of row y.</summary>
    public ushort this[int x, int y] => Pixels[y * Width + x];

    public Bitmap16(int width, int height, ushort[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public Bitmap16(int width, int height)
        : this(width, height, new ushort[width * height])
    {
    }

    /// <summary>Packs three 8-bit channels into one RGB565 pixel.</summary>
    public static ushort FromRgb(int r, int g, int b)
        => (ushort)(((r >> 3) & 0x1F) << 11 | ((g >> 2) & 0x3F) << 5 | ((b >> 3) & 0x1F));

    /// <summary>
    /// One pixel as 0xRRGGBBAA, each channel widened to 8 bits; alpha is
    /// always 255 here (see <see cref="ToRgba"/> for clear pixels).
    /// </summary>
    public static uint ToRgba32(ushort v)
    {
        uint r5 = (uint)(v >> 11) & 0x1F, g6 = (uint)(v >> 5) & 0x3F, b5 = (uint)v & 0x1F;
        uint r = (r5 << 3) | (r5 >> 2);
        uint g = (g6 << 2) | (g6 >> 4);
        uint b = (b5 << 3) | (b5 >> 2);
        return r << 24 | g << 16 | b << 8 | 0xFF;
    }

    /// <summary>
    /// The whole image as RGBA bytes, four per pixel, rows in the same order
    /// as <see cref="Pixels"/>. With <paramref name="markTransparent"/> the
    /// clear pixels (value 0) get alpha 0.
    /// </summary>
    public byte[] ToRgba(bool markTransparent)
    {
        var rgba = new byte[Pixels.Length * 4];
        for (int i = 0; i < Pixels.Length; i++)
        {
            uint c = ToRgba32(Pixels[i]);
            rgba[i * 4] = (byte)(c >> 24);
            rgba[i * 4 + 1] = (byte)(c >> 16);
            rgba[i * 4 + 2] = (byte)(c >> 8);
            rgba[i * 4 + 3] = markTransparent && Pixels[i] == 0 ? (byte)0 : (byte)255;
        }
        return rgba;
    }
}
