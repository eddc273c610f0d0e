using System;

namespace OpenAT.Formats;

/// <summary>
/// .mcf font: 8-bit indexed glyph cells stored one after the other,
/// followed by a palette, a width table and a 256-entry glyph map.
///
/// The cell of a character comes from the GlyphMap (or the character
/// code itself when the map is all zero); the advance comes from the
/// Widths table when flag bit 0 is set.
/// </summary>
public sealed class McfFont
{
    public int CellWidth { get; private set; }
    public int CellHeight { get; private set; }
    public int LoChar { get; private set; }
    public int HiChar { get; private set; }
    public int Flags { get; private set; }
    public byte[] Pixels { get; private set; } = null!;
    public uint[] Palette { get; private set; } = null!;
    public byte[] Widths { get; private set; } = null!;
    public byte[] GlyphMap { get; private set; } = null!;
    /// <summary>Line height factor, a multiple of CellHeight.</summary>
    public float LineSpace = 1.5f;

    /// <summary>
    /// A missing or empty accented glyph falls back to its base letter
    /// (Ä -> A,  ñ -> n).
    /// </summary>
    public bool BaseLetterFallback;

    static char[] BuildBaseLetters()
    {
        var t = new char[256];
        void Set(int from, string bases)
        {
            for (int i = 0; i < bases.Length; i++)
                if (bases[i] != '-')
                    t[from + i] = bases[i];
        }
        // Each string starts at the given code. A '-' leaves the code without a base letter.
        Set(0xC0, "AAAAAA-CEEEEIIII-NOOOOO-OUUUUY--");
        Set(0xE0, "aaaaaa-ceeeeiiii-nooooo-ouuuuy-y");
        t[0x8A] = 'S'; t[0x8E] = 'Z'; t[0x9A] = 's'; t[0x9E] = 'z'; t[0x9F] = 'Y';
        return t;
    }

    static readonly char[] BaseLetter = BuildBaseLetters();

    public static McfFont Parse(byte[] d)
    {
        if (d.Length < 44) throw new System.IO.InvalidDataException("mcf too short");
        var f = new McfFont();
        int headerSize = BitConverter.ToUInt16(d, 0);
        f.Flags = BitConverter.ToUInt16(d, 4);
        f.CellWidth = BitConverter.ToUInt16(d, 6);
        f.CellHeight = BitConverter.ToUInt16(d, 8);
        int depth = BitConverter.ToUInt16(d, 18);
        f.LoChar = BitConverter.ToUInt16(d, 22);
        f.HiChar = BitConverter.ToUInt16(d, 24);
        int displaySize = BitConverter.ToInt32(d, 28);
        int paletteSize = BitConverter.ToInt32(d, 32);

        // A header size of 0 means the default 44-byte header.
        int pos = headerSize > 0 ? headerSize : 44;
        if (pos > d.Length || displaySize < 0 || paletteSize < 0)
            throw new System.IO.InvalidDataException("mcf header out of range");
        // Pixel data is cut to what the file holds. The position is summed in long, so a large
        // displaySize cannot overflow.
        f.Pixels = new byte[Math.Min(displaySize, d.Length - pos)];
        Buffer.BlockCopy(d, pos, f.Pixels, 0, f.Pixels.Length);
        pos = (int)Math.Min((long)pos + displaySize, d.Length);

        f.Palette = new uint[256];
        // Each palette entry is four bytes, blue, green, red and an unused byte. At most depth
        // entries are read, all within paletteSize.
        for (int i = 0; i < depth && i * 4 + 3 < paletteSize; i++)
        {
            int o = pos + i * 4;
            if (o + 3 >= d.Length) break;
            uint b = d[o], g = d[o + 1], r = d[o + 2];
            // Pure black gets alpha 0, so it is always transparent and never opaque.
            uint a = (r | g | b) == 0 ? 0u : 255u;
            // Packed so the bytes in memory read R, G, B, A, which is the order ToRgbaStrip
            // writes.
            f.Palette[i] = r | (g << 8) | (b << 16) | (a << 24);
        }
        pos = (int)Math.Min((long)pos + paletteSize, d.Length);

        f.Widths = new byte[256];
        f.GlyphMap = new byte[256];
        // A file too short for these tables leaves them zero. A zero map then means the identity
        // mapping.
        if (pos + 256 <= d.Length) Buffer.BlockCopy(d, pos, f.Widths, 0, 256);
        pos += 256;
        if (pos + 256 <= d.Length) Buffer.BlockCopy(d, pos, f.GlyphMap, 0, 256);

        f._identityMap = true;
        foreach (byte m in f.GlyphMap)
        {
            if (m != 0)
            {
                f._identityMap = false;
                break;
            }
        }
        return f;
    }

    bool _identityMap;

    public int GlyphCell(int ch)
    {
        if (ch < 0 || ch > 255) return -1;
        // Results depend on BaseLetterFallback, so each setting keeps its own cache. Both caches
        // are built on first use and keep those results.
        var cells = BaseLetterFallback ? _cellsFallback : _cellsPlain;
        if (cells == null)
        {
            cells = new int[256];
            for (int i = 0; i < 256; i++)
                cells[i] = ResolveCell(i);
            if (BaseLetterFallback) _cellsFallback = cells; else _cellsPlain = cells;
        }
        return cells[ch];
    }

    int[]? _cellsPlain, _cellsFallback;

    int ResolveCell(int ch)
    {
        int cell1 = MappedCell(ch);
        if (BaseLetterFallback && ch >= 0 && ch <= 255 && BaseLetter[ch] != 0
            && (cell1 < 0 || !CellHasInk(cell1)))
        {
            int cell2 = MappedCell(BaseLetter[ch]);
            if (cell2 >= 0) return cell2;
        }
        return cell1;
    }

    int MappedCell(int ch)
    {
        if (ch < 0 || ch > 255) return -1;
        int code = _identityMap ? ch : GlyphMap[ch];
        if (code < LoChar || code > HiChar) return -1;
        return code - LoChar;
    }

    bool CellHasInk(int cell)
    {
        int cellSize = CellWidth * CellHeight;
        long start = (long)cell * cellSize;
        for (long i = start; i < start + cellSize && i < Pixels.Length; i++)
            if (Palette[Pixels[i]] >> 24 != 0) // alpha
                return true;
        return false;
    }

    public bool HasGlyph(int ch) => GlyphCell(ch) >= 0;

    public int Advance(int ch)
    {
        if (ch < 0 || ch > 255) return 0;
        // When a fallback glyph is drawn, the advance follows the drawn glyph: Ä moves like A.
        if (BaseLetter[ch] != 0 && GlyphCell(ch) >= 0 && GlyphCell(ch) != MappedCell(ch))
            ch = BaseLetter[ch];
        int w = (Flags & 1) != 0 ? Widths[ch] : CellWidth;
        // A zero-width space gets half a cell, at least 1. A cell width of 9 gives 4.
        if (w == 0 && ch == ' ') w = Math.Max(1, CellWidth / 2);
        return w;
    }

    /// <summary>Advance of a char after conversion to the font's byte code.</summary>
    public int Advance(char c) => Advance(TextEncoding.ToByte(c));

    /// <summary>Width of the text when drawn at origin (0, 0).</summary>
    public int MeasureWidth(string s)
    {
        int x = 0;
        foreach (char c in s)
            x += Advance(c);
        return x;
    }

    /// <summary>8 bit pixel index, 0 = no pixel.</summary>
    public byte GlyphPixel(int ch, int x, int y)
    {
        int cell = GlyphCell(ch);
        if (cell < 0 || x < 0 || y < 0 || x >= CellWidth || y >= CellHeight) return 0;
        // Cells are stacked vertically. Cell 2 of an 8x10 font at (1, 3) is (20 + 3) * 8 + 1 =
        // 185.
        int i = (cell * CellHeight + y) * CellWidth + x;
        return i < 0 || i >= Pixels.Length ? (byte)0 : Pixels[i];
    }

    /// <summary>
    /// The font as a vertical RGBA strip, cell by cell from LoChar to HiChar.
    /// Useful for a quick look at the file.
    /// </summary>
    public byte[] ToRgbaStrip(out int width, out int height)
    {
        int glyphs = HiChar - LoChar + 1;
        width = CellWidth;
        height = CellHeight * glyphs;
        var rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height && i < Pixels.Length; i++)
        {
            uint c = Palette[Pixels[i]];
            rgba[i * 4] = (byte)c;
            rgba[i * 4 + 1] = (byte)(c >> 8);
            rgba[i * 4 + 2] = (byte)(c >> 16);
            rgba[i * 4 + 3] = (byte)(c >> 24);
        }
        return rgba;
    }
}
