// Stand-in for the Unity engine (textures as pixel memory, PNG loading), written from the callers in 003_OpenATView.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>RGBA32 pixels, row 0 at the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        internal byte[] Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; }
        /// <summary>False after Apply(makeNoLongerReadable: true); GetPixels32 then fails.</summary>
        public bool isReadable { get; private set; } = true;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new byte[w * h * 4];
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < Pixels.Length)
                throw new ArgumentException($"LoadRawTextureData: not enough data provided (needs {Pixels.Length} bytes, got {data.Length})");
            Buffer.BlockCopy(data, 0, Pixels, 0, Pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("SetPixels32: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++)
            {
                Pixels[i * 4] = colors[i].r; Pixels[i * 4 + 1] = colors[i].g;
                Pixels[i * 4 + 2] = colors[i].b; Pixels[i * 4 + 3] = colors[i].a;
            }
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            var c = new Color32[width * height];
            for (int i = 0; i < c.Length; i++)
                c[i] = new Color32(Pixels[i * 4], Pixels[i * 4 + 1], Pixels[i * 4 + 2], Pixels[i * 4 + 3]);
            return c;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Color32 c = color;
            int i = (y * width + x) * 4;
            Pixels[i] = c.r; Pixels[i + 1] = c.g; Pixels[i + 2] = c.b; Pixels[i + 3] = c.a;
        }

        /// <summary>There is no GPU copy to update.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; }
        public bool Create() => true;
        public void Release() { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Encode(tex);

        /// <summary>Decodes a PNG (grey, RGB, palette, grey+alpha or RGBA; 8 or 16 bits; not interlaced)
        /// into the texture, resized to the image, first image row at the top (the texture's last row).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (!Png.Decode(data, out int w, out int h, out byte[] rgba)) return false;
                tex.Resize(w, h);
                for (int y = 0; y < h; y++) Buffer.BlockCopy(rgba, y * w * 4, tex.Pixels, (h - 1 - y) * w * 4, w * 4);
                return true;
            }
            catch (Exception)   // not a PNG, or a broken one
            {
                return false;
            }
        }
    }

    static class Png
    {
        /// <summary>8-bit RGBA, no filtering, zlib-compressed; the texture's last row first.</summary>
        internal static byte[] Encode(Texture2D tex)
        {
            int w = tex.width, h = tex.height, row = w * 4 + 1;
            var raw = new byte[row * h];
            for (int y = 0; y < h; y++) Buffer.BlockCopy(tex.Pixels, (h - 1 - y) * w * 4, raw, y * row + 1, w * 4);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[data.Length + 8];
            BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            s.Write(b);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(b.AsSpan(4)));
            s.Write(crc);
        }

        static uint Crc(ReadOnlySpan<byte> data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte d in data)
            {
                c ^= d;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFFu;
        }

        internal static bool Decode(byte[] png, out int w, out int h, out byte[] rgba)
        {
            w = h = 0; rgba = null;
            ReadOnlySpan<byte> sig = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(sig)) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= png.Length;)
            {
                int len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p));
                string kind = System.Text.Encoding.ASCII.GetString(png, p + 4, 4);
                var body = png.AsSpan(p + 8, len);
                if (kind == "IHDR")
                {
                    w = BinaryPrimitives.ReadInt32BigEndian(body);
                    h = BinaryPrimitives.ReadInt32BigEndian(body.Slice(4));
                    depth = body[8]; type = body[9]; interlace = body[12];
                }
                else if (kind == "PLTE") palette = body.ToArray();
                else if (kind == "tRNS") trns = body.ToArray();
                else if (kind == "IDAT") idat.Write(body);
                else if (kind == "IEND") break;
                p += 12 + len;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || channels == 0 || interlace != 0 || !(depth == 8 || depth == 16 && type != 3)) return false;
            int bps = depth / 8, bpp = channels * bps, stride = w * bpp;
            var raw = new byte[h * (stride + 1)];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);

            var cur = new byte[stride];
            var prev = new byte[stride];
            rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    cur[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    int s = x * bpp, o = (y * w + x) * 4;
                    byte S(int k) => cur[s + k * bps];     // the high byte of a 16-bit sample
                    switch (type)
                    {
                        case 0: rgba[o] = rgba[o + 1] = rgba[o + 2] = S(0); rgba[o + 3] = 255; break;
                        case 2: rgba[o] = S(0); rgba[o + 1] = S(1); rgba[o + 2] = S(2); rgba[o + 3] = 255; break;
                        case 3:
                            int idx = cur[s];
                            rgba[o] = palette[idx * 3]; rgba[o + 1] = palette[idx * 3 + 1]; rgba[o + 2] = palette[idx * 3 + 2];
                            rgba[o + 3] = trns != null && idx < trns.Length ? trns[idx] : (byte)255;
                            break;
                        case 4: rgba[o] = rgba[o + 1] = rgba[o + 2] = S(0); rgba[o + 3] = S(1); break;
                        default: rgba[o] = S(0); rgba[o + 1] = S(1); rgba[o + 2] = S(2); rgba[o + 3] = S(3); break;
                    }
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
