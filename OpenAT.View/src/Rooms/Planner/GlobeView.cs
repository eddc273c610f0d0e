/*
 * Renders a turning globe into a 370×370 texture from a palette-indexed world map. Lookup tables
 * built once give each disc pixel a map row, a map column and a shade; these are static and shared
 * by every instance. On each render, the map column is moved by the turn Alpha, and the colour is
 * looked up by palette index and shade. Lines and Dots are placed by Project and faded towards the
 * edge of the disc. Draw re-renders only when Alpha or the overlay signature changed, so a caller
 * that edits Lines or Dots must call SetOverlaySignature with a new value or call Invalidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenAT.Formats;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Planner
{
    /// <summary>
    /// The turning globe: a world map projected onto a sphere through per-pixel lookup tables, shaded
    /// from gli/shade.pcx (or a computed light when that file is missing), with routes and dots on top.
    /// </summary>
    public sealed class GlobeView
    {
        /// <summary>
        /// Size holds 2 * Radius + 1 pixels around Cx, so the disc runs from pixel 1 to pixel 369.
        /// </summary>
        public const int Radius = 184;
        private const int Size = 370;
        public static readonly Vector2Int CentreOffset = new Vector2Int(178, 183);
        /// <summary>
        /// Static, so they are built by the first instance and reused by later ones.
        /// </summary>
        private static short[] _texRow, _texCol;
        private static byte[] _shade;
        private readonly byte[] _earth; private readonly int _earthW, _earthH;
        /// <summary>
        /// 256 palette entries × 64 shade levels, indexed as colour * 64 + shade.
        /// </summary>
        private readonly Color32[] _mix = new Color32[256 * 64];
        private readonly Color32[] _pixels = new Color32[Size * Size];
        private readonly Texture2D _tex;
        /// <summary>
        /// int.MinValue makes the first Draw always render.
        /// </summary>
        private int _renderedAlpha = int.MinValue, _renderedSignature, _overlaySignature;

        /// <summary>The globe's turn, 0..65535.</summary>
        public int Alpha;

        /// <summary>A route between two points, sampled in Steps pieces.</summary>
        public struct Line { public float Lon1, Lat1, Lon2, Lat2; public Color32 Colour; public int Steps; }

        /// <summary>Routes drawn over the land.</summary>
        public readonly List<Line> Lines = new List<Line>();
        /// <summary>
        /// Each dot is drawn as a 3×3 square.
        /// </summary>
        public readonly List<(float Lon, float Lat, Color32 Colour)> Dots = new List<(float, float, Color32)>();

        public GlobeView(GameAssets assets, string earthFile)
        {
            var earth = LoadLbm(assets, earthFile);
            var all = LoadLbm(assets, "gli/EarthAll.lbm");
            if (earth != null)
            {
                _earth = earth.Indices; _earthW = earth.Width; _earthH = earth.Height;
                bool hasWorld = false;
                // The earth image's indices are always used; its palette is replaced by EarthAll's
                // only when it is all black and EarthAll loaded.
                foreach (uint c in earth.Palette) if ((c & 0xFFFFFF) != 0) { hasWorld = true; break; } // an all-black palette counts as blank
                BuildMix(hasWorld || all == null ? earth.Palette : all.Palette);
            }
            else
            {
                // No extracted imagery: a flat blue ocean so the globe still renders.
                _earth = new byte[512 * 500]; _earthW = 512; _earthH = 500;
                BuildMix(new uint[256]);
            }
            BuildTables(assets);
            _tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "globe" };
        }

        /// <summary>
        /// Returns null when the file is not found or fails to parse.
        /// </summary>
        private static IlbmImage LoadLbm(GameAssets a, string path)
        {
            string p = a.Install.Find(path);
            if (p == null) return null;
            try { return IlbmImage.Parse(File.ReadAllBytes(p)); }
            catch { return null; }
        }

        /// <summary>
        /// Shades each palette entry in 64 steps by (s + 5) / 40; blue beyond 255 bleeds into red and green.
        /// </summary>
        private void BuildMix(uint[] pal)
        {
            for (int idx = 0; idx < 256; idx++)
            {
                uint c = pal[idx];
                int r = (int)(c & 255), g = (int)(c >> 8 & 255), b = (int)(c >> 16 & 255);
                for (int s = 0; s < 64; s++)
                {
                    // Shade 35 gives a factor of 40/40, so the colour is unchanged. At shade 63 a
                    // blue of 200 becomes 340; the 85 above 255 is added to red and green.
                    int nr = r * (s + 5) / 40, ng = g * (s + 5) / 40, nb = b * (s + 5) / 40;
                    if (nb > 255) { int bleed = nb - 255; nr += bleed; ng += bleed; nb = 255; }
                    nr = Math.Min(255, nr); ng = Math.Min(255, ng);
                    // pure black becomes a dark blue
                    if (nr == 0 && ng == 0 && nb == 0) nb = 8;
                    _mix[idx * 64 + s] = new Color32((byte)nr, (byte)ng, (byte)nb, 255);
                }
            }
        }

        private void BuildTables(GameAssets assets)
        {
            // Built once per process; later instances skip this, whatever assets they get.
            if (_texRow != null) return;
            _texRow = new short[Size * Size]; _texCol = new short[Size * Size]; _shade = new byte[Size * Size];
            byte[] shade = LoadPcx(assets.Install.Find("gli/shade.pcx"), out int sw, out int sh);
            // -1 marks pixels outside the disc, which Render and Put treat as sky.
            for (int i = 0; i < _texRow.Length; i++) _texRow[i] = -1;
            for (int y = 0; y <= 2 * Radius; y++)
            {
                int lat = y - Radius;
                double w = Math.Sqrt(Radius * Radius - lat * lat);
                // Maps the screen row to a map row from 0 to 500: lat -184 gives 0, lat 0 gives
                // 250, and lat 184 gives 500.
                int stretch = (int)(250 + Math.Asin(lat / (double)Radius) * (2 / Math.PI) * 250);
                int h = (int)w;
                for (int dx = -h; dx <= h; dx++)
                {
                    double ct = w > 0 ? Math.Max(-1.0, Math.Min(1.0, dx / w)) : 0;
                    // The visible half spans map columns 0..256, half of the 512 that Render wraps
                    // over.
                    int longi = (int)(128 + Math.Asin(ct) * (2 / Math.PI) * 128);
                    int px = Cx + dx, py = Cx + lat;
                    int o = py * Size + px;
                    _texRow[o] = (short)stretch; _texCol[o] = (short)longi;
                    // shade.pcx holds one shade per pixel; without it a lit sphere is computed
                    int sx = dx + Radius, sy = y;
                    // The computed light is brightest towards the top-left, where dx and lat are
                    // negative, and is clamped to 0..63.
                    int s = shade != null && sx < sw && sy < sh ? shade[sy * sw + sx] & 63 : (int)Math.Max(0, Math.Min(63, (0.25 + 0.75 * Math.Max(0, (-dx * 0.4 - lat * 0.5) / Radius + Math.Sqrt(Math.Max(0, 1 - (dx * dx + lat * lat) / (double)(Radius * Radius))) * 0.75)) * 50));
                    _shade[o] = (byte)s;
                }
            }
        }

        /// <summary>
        /// Accepts only PCX data with a first byte of 10 and 8 bits per pixel. It reads the row
        /// length from header offset 66, and bytes with both top bits set repeat the next byte (low
        /// 6 bits) times. Rows are cut to the image width, and the palette is ignored.
        /// </summary>
        private static byte[] LoadPcx(string path, out int w, out int h)
        {
            w = h = 0;
            if (path == null) return null;
            try
            {
                byte[] d = File.ReadAllBytes(path);
                if (d.Length < 128 || d[0] != 10 || d[3] != 8) return null;
                int xmin = d[4] | d[5] << 8, ymin = d[6] | d[7] << 8, xmax = d[8] | d[9] << 8, ymax = d[10] | d[11] << 8, planes = d[66] | d[67] << 8;
                w = xmax - xmin + 1; h = ymax - ymin + 1;
                var img = new byte[w * h]; int o = 128; var row = new byte[planes];
                for (int y = 0; y < h; y++)
                {
                    int x = 0; while (x < planes && o < d.Length) { byte b = d[o++]; if ((b & 0xC0) == 0xC0) { int n = b & 63; byte v = o < d.Length ? d[o++] : (byte)0; while (n-- > 0 && x < planes) row[x++] = v; } else row[x++] = b; }
                    Array.Copy(row, 0, img, y * w, Math.Min(w, planes));
                }
                return img;
            }
            catch { return null; }
        }

        /// <summary>Forces a redraw on the next Draw.</summary>
        public void Invalidate() => _renderedAlpha = int.MinValue;

        // ---------- projection ----------

        private const int Cx = 185; // the pixel centre of the globe texture

        public bool Project(float lon, float lat, out Vector2 offset) => Project(lon, lat, out offset, out _);
        public bool Project(float lon, float lat, out Vector2 offset, out int u)
        {
            // u is the longitude in 0..65535 turn units, shifted by Alpha. Only a u near 32768
            // lands at the centre of the disc, where the sine gives 0.
            u = (int)((lon + 180) * 65536f / 360) - Alpha + 16384 - 1250 & 65535;
            float latPx = (float)(185 * Math.Sin(lat * 2.65 / 240 * Math.PI / 2));
            float stretch = Math.Min(Radius, Math.Abs(latPx));
            float w = (float)(Math.Sin((u / 32768.0 - 1) * Math.PI) * Math.Sqrt(Radius * Radius - stretch * stretch));
            offset = new Vector2(w, latPx);
            return u > 16386 && u < 49152; // only the front half is visible
        }

        public static int TargetFor(int lon) => (lon + 170) * 177 - 16000 + 1300 & 65535;
        /// <summary>Turns Alpha by up to 2000 towards the target, the shorter way round; true once it is there.</summary>
        public bool TurnTowards(int target)
        {
            // The cast to short gives the signed shorter difference: with Alpha 65000 and a target
            // of 500 it is 1036, so the globe snaps to the target.
            int delta = (short)(target - Alpha);
            if (Math.Abs(delta) < 2000) { Alpha = target & 65535; return true; }
            Alpha = Alpha + Math.Sign(delta) * 2000 & 65535;
            return false;
        }
        public void SetOverlaySignature(int s) => _overlaySignature = s;

        private void Render()
        {
            // Alpha >> 7 turns one full turn into 512 map columns.
            int u = (Alpha & 0xFFFF) >> 7;
            var sky = new Color32(0, 0, 0, 0);
            for (int o = 0; o < _pixels.Length; o++)
            {
                int row = _texRow[o];
                if (row < 0) { _pixels[o] = sky; continue; }
                int col = _texCol[o] + u & 511;
                // The row is clamped and the column is capped at the image width, so a smaller map
                // never reads past its data.
                int ey = Math.Min(_earthH - 1, Math.Max(0, row));
                int colour = _earth[ey * _earthW + Math.Min(_earthW - 1, col)];
                _pixels[o] = _mix[colour * 64 + _shade[o]];
            }
            // Routes are drawn first, then dots over them.
            foreach (var l in Lines) RasterLine(l);
            foreach (var d in Dots)
                if (Project(d.Lon, d.Lat, out var g, out int gu)) { var c = Fade(d.Colour, gu); for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) Put((int)Math.Round(g.x) + dx, (int)Math.Round(g.y) + dy, c); }
            _tex.SetPixels32(_pixels); _tex.Apply(false, false);
        }

        /// <summary>
        /// k is 255 at the centre (u 32768) and drops to 0 near the visible edges; u 24576 gives k
        /// 127.
        /// </summary>
        private static Color32 Fade(Color32 c, int u) { int k = Math.Max(0, 255 - Math.Abs(u - 32768) / 64); return new Color32((byte)(c.r * k / 255), (byte)(c.g * k / 255), (byte)(c.b * k / 255), 255); }
        private void Put(int x, int y, Color32 c)
        {
            int px = Cx + x, py = Cx + y;
            // Clipped to the disc, so nothing is drawn in the sky.
            if (px < 0 || py < 0 || px >= Size || py >= Size || _texRow[py * Size + px] < 0) return;
            _pixels[py * Size + px] = c;
        }

        private void RasterLine(Line l)
        {
            float dl = l.Lon2 - l.Lon1;
            // Takes the shorter way across ±180: from 170 to -170, dl is 20, not -340.
            if (dl > 180) dl -= 360; else if (dl < -180) dl += 360;
            int steps = Math.Max(1, l.Steps);
            bool prevF = false; Vector2 prev = default;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                bool f = Project(l.Lon1 + dl * t, l.Lat1 + (l.Lat2 - l.Lat1) * t, out var o, out int u);
                // Only pieces whose two ends are both on the visible side are drawn.
                if (f && prevF) Seg(prev, o, Fade(l.Colour, u));
                prev = o; prevF = f;
            }
        }
        /// <summary>Plots a segment one pixel per step along its longer axis.</summary>
        private void Seg(Vector2 a, Vector2 b, Color32 c)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y))));
            for (int i = 0; i <= n; i++) { var p = Vector2.Lerp(a, b, i / (float)n); Put(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), c); }
        }

        /// <summary>
        /// Longer routes get more pieces: 3,000,000 m is 3000 km, which gives 8.
        /// </summary>
        public static int StepsFor(int distanceM)
        {
            int km = distanceM / 1000;
            return km < 500 ? 1 : km < 1000 ? 2 : km < 2000 ? 4 : km < 5000 ? 8 : 16;
        }

        public void Draw(Screen2D s, Vector2Int centre)
        {
            if (_renderedAlpha != Alpha || _renderedSignature != _overlaySignature) { _renderedAlpha = Alpha; _renderedSignature = _overlaySignature; Render(); }
            // Cx moves the texture so its disc centre sits on the given point.
            s.Draw(_tex, centre.x - Cx, centre.y - Cx);
        }
        /// <summary>
        /// Only the texture is freed; the static tables stay for later instances.
        /// </summary>
        public void Dispose() { if (_tex != null) UnityEngine.Object.Destroy(_tex); }
    }
}
