/*
 * Gives the UI named bitmap fonts and textures from the standard GLI library. It also builds
 * cached texture variants whose commonest non-zero colour gets alpha 215, and it formats numbers.
 * Thousands groups digits with ThousandsSeparator, which is detected once and kept in _sep. Unit
 * puts that grouped number into a per-unit format string, read from the text resources or taken
 * from a built-in fallback. Money chooses between the plain money unit and the millions unit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using OpenAT.Formats;
using OpenAT.View.Boot;
using OpenAT.View.Render;

namespace OpenAT.View.UI
{
    /// <summary>Convenience access to the bitmap fonts and GLI textures the UI uses. Also builds
    /// variants of textures whose most common colour is made partly transparent, and formats numbers.</summary>
    public sealed class UiKit
    {
        public UiKit(GameAssets assets) { _assets = assets; }

        public GameAssets Assets => _assets;

        public BitmapFont Cash => _assets.Font("status.mcf");
        public BitmapFont SmallBlack => _assets.Font("norm_bl.mcf");
        public BitmapFont SmallGrey => _assets.Font("norm_gr.mcf");
        public BitmapFont SmallRed => _assets.Font("norm_rt.mcf");
        public BitmapFont SmallWhite => _assets.Font("norm_wh.mcf");
        public BitmapFont VerySmall => _assets.Font("small_bl.mcf");
        public BitmapFont Dialog => _assets.Font("dlgfont1.mcf");
        public BitmapFont DialogLight => _assets.Font("dlgfont2.mcf");
        public BitmapFont DialogPartner => _assets.Font("dlgfont1.mcf");
        public BitmapFont BigGrey => _assets.Font("dlgfont3.mcf");
        public BitmapFont BigWhite => _assets.Font("dlgfont3.mcf");
        public BitmapFont NormalGreen => _assets.Font("norm_ve.mcf");
        public BitmapFont NormalGrey => _assets.Font("norm_drk.mcf");
        public BitmapFont BankBlack => _assets.Font("bank_bl.mcf");
        public BitmapFont BankRed => _assets.Font("bank_ro.mcf");
        public BitmapFont Stat(int n) => _assets.Font("stat_" + n + ".mcf");

        public Texture2D Std(string name) => _assets.Texture(StdLib, name);
        public bool HasStd(string name) => _assets.Has(StdLib, name);

        /// <summary>
        /// WhiteTrans results keyed by "library|name", including the Missing texture for absent
        /// bitmaps.
        /// </summary>
        readonly Dictionary<string, Texture2D> _whiteTrans = new Dictionary<string, Texture2D>();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetLocaleInfoW(int locale, int type, StringBuilder data, int size);
        public const string StdLib = "gli/glstd.gli";
        public const string BasisLib = "gli/glbasis.gli";
        public const string AdvisorLib = "gli/glberatr.gli";
        readonly GameAssets _assets;
        public Texture2D WhiteTrans(string library, string name)
        {
            string key = library + "|" + name;
            // Each key is built at most once; later calls return the same texture object.
            if (_whiteTrans.TryGetValue(key, out Texture2D t)) return t;
            Bitmap16 b = _assets.Bitmap(library, name);
            if (b == null)
            {
                // The Missing texture is cached too, so an absent bitmap is not looked up again.
                t = _assets.Missing;
                _whiteTrans[key] = t;
                return t;
            }
            // the most common non-zero colour becomes partly transparent
            ushort key16 = DominantColour(b);
            byte[] rgba = b.ToRgba(markTransparent: true);
            // Pixels and rgba share index order, with four bytes per pixel and alpha last. If
            // every pixel is 0, key16 is 0 and nothing changes.
            for (int i = 0; i < b.Pixels.Length; i++) if (b.Pixels[i] == key16 && key16 != 0)
                {
                    rgba[i * 4 + 3] = 215;          // partially transparent
                }
            var tex = new Texture2D(b.Width, b.Height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,      // nearest filtering stays pixel-exact at any resolution
                wrapMode = TextureWrapMode.Clamp, name = key + "#wt",
            };
            t = tex;
            t.LoadRawTextureData(rgba);
            t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            _whiteTrans[key] = t;
            return t;
        }

        /// <summary>
        /// Ties go to the colour that reached the top count first, since only a strictly greater
        /// count replaces best.
        /// </summary>
        static ushort DominantColour(Bitmap16 bmp)
        {
            var counts = new Dictionary<ushort, int>();
            ushort best = 0; int bestN = 0;
            foreach (ushort p in bmp.Pixels)
            {
                if (p == 0) continue;
                counts.TryGetValue(p, out int n); counts[p] = ++n;
                if (n > bestN) { bestN = n; best = p; }
            }
            return best;
        }

        // --------------- number formatting ---------------------------------
        /// <summary>The thousands separator: the OPENAT_THOUSANDS environment variable, else on Windows
        /// the system locale's digit grouping symbol, else the current culture's; anything other than
        /// . , : / ' or ` becomes '.'.</summary>
        public static char ThousandsSeparator
        {
            get
            {
                // 0 means not yet detected. DetectSeparator never returns 0, so detection runs
                // only once.
                if (_sep != 0) return _sep;
                return _sep = DetectSeparator();
            }
        }

        static char DetectSeparator()
        {
            string v = Environment.GetEnvironmentVariable("OPENAT_THOUSANDS");
            if (string.IsNullOrEmpty(v))
            {
                try
                {
                    if (Application.platform == RuntimePlatform.WindowsPlayer ||
                        Application.platform == RuntimePlatform.WindowsEditor)
                    {
                        // Only the first character of the returned text is used.
                        var sb = new StringBuilder(4);
                        if (GetLocaleInfoW(0x0800 /* LOCALE_SYSTEM_DEFAULT */,
                            unchecked((int)0x80000000) | 0x000F /* LOCALE_NOUSEROVERRIDE | LOCALE_STHOUSAND */, sb, sb.Capacity) > 0)
                            v = sb.ToString();
                    }
                }
                catch (Exception) { v = null; }
                // This is also reached when the Windows call fails or returns nothing, and on
                // other platforms.
                if (string.IsNullOrEmpty(v)) v = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            }
            char c = string.IsNullOrEmpty(v) ? '.' : v[0];
            // Example: a space separator is not in the list and becomes '.'.
            return ".,:/'`".IndexOf(c) < 0 ? '.' : c;
        }

        /// <summary>The value in the unit's format string: %s becomes the grouped number, %% becomes %.</summary>
        public static string Unit(int index, long value)
        {
            string f = UnitFormat(index);
            int at = f.IndexOf("%s", StringComparison.Ordinal);
            string number = Thousands(value);
            // Without %s the number goes in front of the format. With %s the format is filled in:
            // "%s%%" with 42 gives "42%%", which the replace turns into "42%".
            string s = at >= 0 ? f.Substring(0, at) + number + f.Substring(at + 2) : number + f;
            return s.Replace("%%", "%");
        }

        /// <summary>The format string of a unit: 0 km; 1 km/h; 2 m; 3 kN; 4 l; 5 l/h; 6 $; 7 %;
        /// 8 plain; 9 ': $'; 10 kg; 11 t; 12 million $; 13 million.</summary>
        public static string UnitFormat(int index)
        {
            string v;
            // Any exception, null or empty text falls back to UnitFallback; an index outside that
            // array gives a bare "%s".
            try { v = GameApp.Instance?.Assets?.Texts("ein_ger.res")?.Get(1000, 1000 + index); }
            catch (Exception) { v = null; }
            return string.IsNullOrEmpty(v) ? (index >= 0 && index < UnitFallback.Length ? UnitFallback[index] : "%s") : v;
        }

        /// <summary>
        /// Example: 2 500 000 000 is divided to 2 500 and shown with unit 12, giving "2.500 Mio $"
        /// with the fallback format.
        /// </summary>
        public static string Money(long value) => value < 1000000000 && value > -1000000000 ? Unit(UnitMoney, value) : Unit(UnitMioMoney, value / 1000000);

        public const int UnitMioMoney = 12;
        public const int UnitMio = 13;

        public const int UnitKm = 0, UnitKmh = 1, UnitM = 2, UnitKn = 3, UnitL = 4, UnitLh = 5, UnitMoney = 6,
            UnitPercent = 7, UnitYears = 8, UnitColonMoney = 9, UnitKg = 10, UnitT = 11;

        static readonly string[] UnitFallback = { "%s km", "%s km/h", "%s m", "%s kN", "%s l", "%s l/h", "%s $",
            "%s%%", "%s", ": %s $", "%s kg", "%s t", "%s Mio $", " Mio" };

        static char _sep;
        public static string Thousands(long v) => Thousands(v, ThousandsSeparator);

        public static string Thousands(long v, char sep)
        {
            bool neg = v < 0;
            // The magnitude becomes a ulong: -1234567 gives 1234567, and the sign is added back at
            // the end.
            ulong u = (ulong)(neg ? -(v + 1) + 1 : v);
            string s = u.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A separator goes before each digit that starts a group of three, counted from
                // the right: "1234567" gets one before '2' and one before '5', giving "1.234.567".
                if (i > 0 && (s.Length - i) % 3 == 0) sb.Append(sep);
                sb.Append(s[i]);
            }
            return (neg ? "-" : "") + sb;
        }
    }
}
