/*
 * Encodes and decodes the save stream's primitive values. ByteWriter appends to a growing buffer.
 * ByteReader reads the same layout from a byte range and throws SaveException when a read would
 * run past its end. Integers are LEB128 varints, with signed ones zig-zagged first. Floats are
 * fixed little-endian words, and strings and blocks carry a varint byte-length prefix. A reader
 * must therefore call the matching methods in the same order the writer did.
 */
namespace OpenAT.Sim.Save;

/// <summary>
/// Growable, little-endian byte sink (TO_WRITE_BIN.h `bfwrite` writes to an OFile).
/// TFP scalars are fixed-width, little-endian (VNS.h `WRITE_BINARY(OF,x,sizeof(x))`);
/// [Var] scalars are 64-bit and need a width-independent encoding, so they use
/// zig-zag + LEB128 (protobuf).
/// </summary>
internal sealed class ByteWriter
{
    private byte[] _buf = new byte[64 * 1024];
    private int _len;

    public int Length => _len;
    public byte[] Buffer => _buf;

    private void Ensure(int n)
    {
        if (_len + n <= _buf.Length) return;
        // Doubles the capacity until the request fits. For example, 65530 bytes used of 65536 plus
        // 10 needed grows the buffer to 131072.
        int cap = _buf.Length * 2; while (cap < _len + n) cap *= 2;
        Array.Resize(ref _buf, cap);
    }

    public void Byte(byte b) { Ensure(1); _buf[_len++] = b; }

    public void UVar(ulong v)
    {
        Ensure(10);
        // Writes seven bits per byte, low bits first, with the high bit set on every byte but the
        // last. So 300 becomes 0xAC 0x02, and ten bytes cover any 64-bit value.
        while (v >= 0x80) { _buf[_len++] = (byte)(v | 0x80); v >>= 7; }
        _buf[_len++] = (byte)v;
    }

    /// <summary>[Var]: zig-zag so small negatives stay small.</summary>
    public void Var(long v) => UVar((ulong)((v << 1) ^ (v >> 63)));

    public void Fixed64(ulong v)
    {
        Ensure(8);
        for (int i = 0; i < 8; i++) { _buf[_len++] = (byte)v; v >>= 8; }   // LITTLE_ENDIAN=1
    }

    public void Fixed32(uint v)
    {
        Ensure(4);
        for (int i = 0; i < 4; i++) { _buf[_len++] = (byte)v; v >>= 8; }
    }

    public void Str(string s)
    {
        // Sized with GetByteCount rather than s.Length, since a non-ASCII character takes several
        // UTF-8 bytes. This byte count is the prefix the reader relies on.
        int bytes = System.Text.Encoding.UTF8.GetByteCount(s);
        UVar((ulong)bytes);
        Ensure(bytes);
        System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, _buf, _len);
        _len += bytes;
    }

    /// <summary>Raw block (BlockCopy of TO_WRITE_BIN.h TC_UBYTE).</summary>
    public void Block(Array a, int byteCount)
    {
        UVar((ulong)byteCount);
        Ensure(byteCount);
        System.Buffer.BlockCopy(a, 0, _buf, _len, byteCount);
        _len += byteCount;
    }
}

internal sealed class ByteReader
{
    private readonly byte[] _buf;
    private int _pos;
    private readonly int _end;

    public ByteReader(byte[] buf, int start, int end) { _buf = buf; _pos = start; _end = end; }
    public int Position => _pos;

    private void Need(int n) { if (_pos + n > _end) throw new SaveException("save file truncated"); }

    public byte Byte() { Need(1); return _buf[_pos++]; }

    public ulong UVar()
    {
        ulong r = 0; int shift = 0;
        while (true)
        {
            Need(1);
            byte b = _buf[_pos++];
            r |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return r;
            shift += 7;
            // A 64-bit value needs at most ten bytes, so a longer run of continuation bytes is
            // rejected instead of being shifted out of range.
            if (shift > 63) throw new SaveException("bad varint");
        }
    }

    /// <summary>
    /// Undoes zig-zag: 3 gives 1 ^ -1 = -2, and 2 gives 1.
    /// </summary>
    public long Var() { ulong u = UVar(); return (long)(u >> 1) ^ -(long)(u & 1); }
    /// <summary>
    /// checked makes any length above int.MaxValue throw OverflowException.
    /// </summary>
    public int Int() => checked((int)UVar());

    public ulong Fixed64()
    {
        Need(8);
        ulong v = 0;
        for (int i = 0; i < 8; i++) v |= (ulong)_buf[_pos++] << (8 * i);
        return v;
    }

    public uint Fixed32()
    {
        Need(4);
        uint v = 0;
        for (int i = 0; i < 4; i++) v |= (uint)_buf[_pos++] << (8 * i);
        return v;
    }

    public string Str()
    {
        int bytes = Int();
        Need(bytes);
        var s = System.Text.Encoding.UTF8.GetString(_buf, _pos, bytes);
        _pos += bytes;
        return s;
    }

    /// <summary>Returns false if <paramref name="target"/> is null (skip).</summary>
    public bool Block(Array? target, int expectedBytes)
    {
        int n = Int();
        Need(n);
        // The payload is stepped over even when it is not copied (null target or size mismatch),
        // so later reads stay aligned.
        bool ok = target != null && n == expectedBytes;
        if (ok) System.Buffer.BlockCopy(_buf, _pos, target!, 0, n);
        _pos += n;
        return ok;
    }
}
