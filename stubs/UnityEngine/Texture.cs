// Stand-in for the Unity engine (textures as pixel memory, PNG encoding), written from the callers in OpenAT.View.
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

        /// <summary>
        /// The mipChain argument is ignored, so only one level of pixels is ever held, where Unity
        /// with mipChain true also keeps smaller mip levels after the first.
        /// </summary>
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
            // Four bytes per pixel whatever the format, so an Alpha8 texture of 4 by 4 takes 64
            // bytes here, where Unity stores Alpha8 as one byte per pixel, 16 bytes.
            Pixels = new byte[w * h * 4];
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < Pixels.Length)
                throw new ArgumentException($"LoadRawTextureData: not enough data provided (needs {Pixels.Length} bytes, got {data.Length})");
            Buffer.BlockCopy(data, 0, Pixels, 0, Pixels.Length);
        }

        /// <summary>
        /// No readability check is made here, unlike Unity, which throws when the texture is not
        /// readable.
        /// </summary>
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
            // A pixel outside the texture is dropped in this stub, unlike Unity, which clamps or
            // repeats the coordinates by the wrap mode.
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

        /// <summary>The plain stand-in decodes nothing: no image is loaded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => false;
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
    }
}
