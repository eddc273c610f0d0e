/*
 * Triples a texture's resolution with Scale3x edge rules, then bleeds colour into transparent
 * pixels and returns a bilinear-filtered copy. Smoothed is the cached entry point and accepts only
 * readable RGBA32 textures. The public Build overload takes raw pixels, so ScaledBitmapFont can
 * smooth data that never lives in a readable texture. The cache is keyed by source texture and is
 * pruned only once it holds more than 512 entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OpenAT.View.Render
{
    // Threefold pixel-art scaling (Scale3x rules) over a whole texture,
    // cached per source texture.
    public static class PixelArtScaler
    {
        public const int Factor = 3;
        /// <summary>
        /// Holds one smoothed result per source; a null value records a source that failed the
        /// format check.
        /// </summary>
        static readonly Dictionary<Texture2D, Texture2D> Cache = new Dictionary<Texture2D, Texture2D>();

        public static Texture2D Smoothed(Texture2D src)
        {
            if (src == null) return null;
            // A cached null doesn't return early, so an unusable source is checked again on every
            // call.
            if (Cache.TryGetValue(src, out var hit) && hit != null) return hit;
            if (!src.isReadable || src.format != TextureFormat.RGBA32)
            {
                Cache[src] = null;
                return null;
            }
            // Purge only drops entries whose source texture was destroyed, so a cache of live
            // textures can keep growing past 512.
            if (Cache.Count > 512) Purge();
            return Cache[src] = Build(src);
        }

        static void Purge()
        {
            var dead = new List<Texture2D>();
            foreach (var kv in Cache)
                if (kv.Key == null)
                {
                    dead.Add(kv.Key);
                    if (kv.Value != null) Object.Destroy(kv.Value);
                }
            foreach (var k in dead) Cache.Remove(k);
        }

        static Texture2D Build(Texture2D src) => Build(src.GetPixels32(),
            src.width, src.height, src.name);

        public static Texture2D Build(Color32[] p, int w, int h, string name)
        {
            System.Func<Color32, Color32, bool> eq = (a, b) =>
                a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
            // Out-of-strip taps clamp to the edge.
            Color32 At(int ch, int ci) => p[Mathf.Clamp(ci, 0, h - 1) * w + Mathf.Clamp(ch, 0, w - 1)];
            int ow = w * Factor, oh = h * Factor;
            var o = new Color32[ow * oh];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var A = At(x - 1, y - 1); var B = At(x, y - 1); var C = At(x + 1, y - 1);
                    var D = At(x - 1, y); var E = At(x, y); var F = At(x + 1, y);
                    var G = At(x - 1, y + 1); var H = At(x, y + 1); var I = At(x + 1, y + 1);
                    var e0 = E; var e1 = E; var e2 = E;
                    var e3 = E; var e4 = E; var e5 = E;
                    var e6 = E; var e7 = E; var e8 = E;
                    // The block stays solid E wherever the vertical pair or the horizontal pair of
                    // neighbours match; only then is E a straight run rather than a corner.
                    if (!eq(B, H) && !eq(D, F))
                    {
                        bool dB = eq(D, B), BF = eq(B, F), DH = eq(D, H), HF = eq(H, F);
                        // For example, when D equals B (an edge running up-left) and E differs
                        // from C, e0 and e1 both take that edge colour and round off the corner.
                        if (dB) e0 = D;
                        if (dB && !eq(E, C) || BF && !eq(E, A)) e1 = B;
                        if (BF) e2 = F;
                        if (dB && !eq(E, G) || DH && !eq(E, A)) e3 = D;
                        if (BF && !eq(E, I) || HF && !eq(E, C)) e5 = F;
                        if (DH) e6 = D;
                        if (DH && !eq(E, I) || HF && !eq(E, G)) e7 = H;
                        if (HF) e8 = F;
                    }
                    // Each source pixel fills a 3x3 output block at offset (y*3)*ow + x*3, with
                    // e0..e8 laid out in reading order.
                    int ox = x * Factor, oy = y * Factor;
                    o[oy * ow + ox] = e0; o[oy * ow + ox + 1] = e1; o[oy * ow + ox + 2] = e2;
                    o[(oy + 1) * ow + ox] = e3; o[(oy + 1) * ow + ox + 1] = e4; o[(oy + 1) * ow + ox + 2] = e5;
                    o[(oy + 2) * ow + ox] = e6; o[(oy + 2) * ow + ox + 1] = e7; o[(oy + 2) * ow + ox + 2] = e8;
                }
            // Bleeding before upload stops bilinear sampling from pulling the black of transparent
            // texels into glyph and sprite edges.
            Bleed(o, ow, oh);
            var tex = new Texture2D(ow, oh, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = name + " (smoothed)" };
            tex.SetPixels32(o);
            // The result is uploaded and made non-readable, so it can't itself be passed back
            // through Smoothed.
            tex.Apply(false, true);
            return tex;
        }

        // Each empty pixel takes the colour of its first non-empty orthogonal
        // neighbour in the unbled image, at alpha 0: zero weight in bilinear
        // filtering, so edges don't darken towards transparent black.
        static void Bleed(Color32[] o, int w, int h)
        {
            // Neighbours are read from this unbled copy, so a bled colour never spreads a second
            // pixel outward.
            var src = (Color32[])o.Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (src[i].a != 0) continue;
                    // Neighbours are tried left, right, then the rows before and after; the first
                    // one with non-zero alpha supplies the colour.
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + (k == 0 ? -1 : k == 1 ? 1 : 0);
                        int ny = y + (k == 2 ? -1 : k == 3 ? 1 : 0);
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        var n = src[ny * w + nx];
                        if (n.a == 0) continue;
                        o[i] = new Color32(n.r, n.g, n.b, 0);
                        break;
                    }
                }
        }
    }
}
