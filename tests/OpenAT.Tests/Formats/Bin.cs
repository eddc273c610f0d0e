/*
 * Builds little-endian test inputs by chaining writes of integers, bytes and Latin-1 strings into
 * one stream; Chunk and List wrap finished bodies as RIFF chunks.
 */
using System.Text;

namespace OpenAT.Tests.Formats;

/// <summary>Little-endian byte builder for the test inputs.</summary>
sealed class Bin
{
    readonly MemoryStream _s = new();
    readonly BinaryWriter _w;

    public Bin() => _w = new BinaryWriter(_s);

    public int Length => (int)_s.Length;
    public Bin I32(int v) { _w.Write(v); return this; }
    public Bin U16(int v) { _w.Write((ushort)v); return this; }
    public Bin U8(params int[] v) { foreach (int b in v) _w.Write((byte)b); return this; }
    public Bin Raw(byte[] b) { _w.Write(b); return this; }
    public Bin Ascii(string s, int size = -1)
    {
        var b = Encoding.Latin1.GetBytes(s);
        _w.Write(b);
        // Pads with zero bytes up to size; a longer string is written whole, and the default -1
        // adds nothing.
        for (int i = b.Length; i < size; i++) _w.Write((byte)0);
        return this;
    }
    public byte[] ToArray() { _w.Flush(); return _s.ToArray(); }

    /// <summary>A RIFF chunk: id, size, body, pad byte.</summary>
    public static byte[] Chunk(string id, byte[] body)
    {
        var b = new Bin().Ascii(id).I32(body.Length).Raw(body);
        // The size field keeps the odd length, and only the written bytes gain the pad.
        if ((body.Length & 1) != 0) b.U8(0);
        return b.ToArray();
    }

    public static byte[] List(string id, string type, params byte[][] children)
    {
        var b = new Bin().Ascii(type);
        foreach (var c in children) b.Raw(c);
        return Chunk(id, b.ToArray());
    }
}
