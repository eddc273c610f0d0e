using System;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI
{
    /// <summary>
    /// The rumbling fluid-letter board, split-flap style. The bitmaps come
    /// from KLACKER.GLI (two fonts, the dimmed set for closed lines).
    ///
    /// Content is set as a target; every unsettled cell then runs forward
    /// through the 87 glyphs a few positions per step until it shows its
    /// target, and each step reports how many cells changed. A retarget
    /// mid-settle carries on from where the cells are. Any glyph is placeable
    /// (the alphabet carries diacritics, currency and the two nameplate art
    /// cells).
    /// </summary>
    public sealed class KlackerBoard
    {
        public const int Columns = 24, Rows = 16;

        /// <summary>Seconds per settle step.</summary>
        public const float TickSeconds = 0.05f;

        /// <summary>Bitmap cell size, font 1 of KLACKER.GLI: 16 by 22.
        /// A 24 by 16 board is 384 by 352 pixels.</summary>
        public const int CellWidth = 16, CellHeight = 22;

        private const string Lib = "room/klacker.gli";

        /// <summary>The 87 glyphs in the order the library holds them:
        /// blank, caps, umlauts, digits, symbols, then the accented and
        /// art cells.</summary>
        public static readonly string Glyphs = " ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÜ0123456789.!:;,?()-#=*|><+ÁÈÏÉÌÍÒÓØ\u008a\u008dÚÙÝ\u008e¥ÆÊ£Ñ\u008c\u008f¯¼ÀÅ¦ÃÇ²³";

        /// <summary>Bitmap names in the library, one per glyph, in the
        /// order of <see cref="Glyphs"/>.</summary>
        private static readonly string[] BitmapNames =
            ("KL_SP KL_A KL_B KL_C KL_D KL_E KL_F KL_G KL_H KL_I KL_J KL_K KL_L KL_M "
            + "KL_N KL_O KL_P KL_Q KL_R KL_S KL_T KL_U KL_V KL_W KL_X KL_Y KL_Z KL_AE "
            + "KL_OE KL_UE KL_0 KL_1 KL_2 KL_3 KL_4 KL_5 KL_6 KL_7 KL_8 KL_9 KL_PKT "
            + "KL_AUSR KL_DPKT KL_SEMI KL_KOMMA KL_FRAGE KL_KLA KL_KLZ KL_MINUS KL_BULL "
            + "KL_GLCH KL_MAL KL_KREUZ KL_MORE KL_LESS KL_PL KL_193 KL_200 KL_207 KL_201 "
            + "KL_204 KL_205 KL_210 KL_211 KL_216 KL_138 KL_141 KL_218 KL_217 KL_221 "
            + "KL_142 KL_165 KL_198 KL_202 KL_163 KL_209 KL_140 KL_143 KL_175 KL_188 "
            + "KL_192 KL_197 KL_165B KL_195 KL_128 KL_HUMAN KL_COMPI")
            .Split(' ');

        /// <summary>Dimmed-set indices for closed lines.</summary>
        public const int DimOffset = 87;

        /// <summary>
        /// Both arrays are row major: cell (x, y) is at x + y * Columns.
        /// </summary>
        public readonly byte[] Target = new byte[Columns * Rows];
        public readonly byte[] Shown = new byte[Columns * Rows];
        public readonly bool[] LineDisabled = new bool[Rows];
        private Texture2D[] _glyphs, _dimGlyphs;
        private float _acc;

        /// <summary>Fires on every step that changed cells, with their
        /// count (the rumble's trigger).</summary>
        public Action<int> OnKlack;

        public void Load(GameAssets assets)
        {
            _glyphs = new Texture2D[BitmapNames.Length];
            _dimGlyphs = new Texture2D[BitmapNames.Length];
            for (int i = 0; i < BitmapNames.Length; i++)
            {
                // A missing bitmap stays null and Draw leaves that cell empty.
                _glyphs[i] = assets.Has(Lib, BitmapNames[i])
                    ? assets.Texture(Lib, BitmapNames[i]) : null;
                var dim = BitmapNames[i].Replace("KL_", "KD_");
                // Where the library has no dimmed bitmap, the lit one is used, so a closed line
                // still shows.
                _dimGlyphs[i] = assets.Has(Lib, dim) ? assets.Texture(Lib, dim) : _glyphs[i];
            }
        }

        public void Clear()
        {
            // Shown is left as it is, so the board then rolls to blank instead of cutting to it.
            Array.Clear(Target, 0, Target.Length);
            Array.Clear(LineDisabled, 0, LineDisabled.Length);
        }

        /// <summary>Glyph index of <paramref name="ch"/> (space for anything
        /// outside the alphabet; lower case folds up, accents fold to their
        /// base letter).</summary>
        public static byte GlyphIndex(char ch)
        {
            ch = ToUpper(ch);
            int i = Glyphs.IndexOf(ch);
            // Anything not in the alphabet becomes index 0, the blank.
            return (byte)(i < 0 ? 0 : i);
        }

        private static char ToUpper(char c)
        {
            // For ASCII, lower case is exactly 32 below upper case.
            if (c >= 'a' && c <= 'z') return (char)(c - 32);
            switch (c)
            {
                case 'ä': return 'Ä';
                case 'ö': return 'Ö';
                case 'ü': return 'Ü';
                default:
                    if ("èéêëÈÉÊË".IndexOf(c) >= 0) return 'E';
                    if ("àáâãÀÁÂÃ".IndexOf(c) >= 0) return 'A';
                    if ("ìíîïÌÍÎÏ".IndexOf(c) >= 0) return 'I';
                    if ("ùúûÙÚÛ".IndexOf(c) >= 0) return 'U';
                    if ("òóôõÒÓÔÕ".IndexOf(c) >= 0) return 'O';
                    if (c == 'ç' || c == 'Ç') return 'C';
                    // ß has no glyph and folds to S, so "STRASSE" reads shorter by one letter.
                    if (c == 'ß') return 'S';
                    return c;
            }
        }

        /// <summary>Set a string of glyphs at a row cell; characters past
        /// the board end are cut.</summary>
        public void PrintAt(int x, int y, string text)
        {
            if (text == null || y < 0 || y >= Rows) return;
            // Columns before 0 are skipped, and the loop stops at the right edge.
            for (int i = 0; i < text.Length && x + i < Columns; i++)
                if (x + i >= 0)
                    Target[(x + i) + y * Columns] = GlyphIndex(text[i]);
        }

        /// <summary>Set a string right aligned to the board edge.</summary>
        public void PrintRight(int y, string text)
        {
            if (text == null) return;
            // When the text is longer than the board, x goes negative and PrintAt drops the
            // leading characters.
            PrintAt(Columns - text.Length, y, text);
        }

        /// <summary>True once nothing is left to settle.</summary>
        public bool Settled
        {
            get
            {
                for (int i = 0; i < Target.Length; i++)
                    if (Target[i] != Shown[i]) return false;
                return true;
            }
        }

        /// <summary>Show the target at once, without settling.</summary>
        public void SettleNow() => Array.Copy(Target, Shown, Target.Length);

        /// <summary>Runs one settle step per <see cref="TickSeconds"/>
        /// elapsed.</summary>
        public void Update(float dt)
        {
            _acc += dt;
            // Catches up on every whole tick in one frame, so a long frame runs several steps. The
            // remainder carries over to the next call.
            while (_acc >= TickSeconds)
            {
                _acc -= TickSeconds;
                Step();
            }
        }
        /// <summary>The settle step: advances every unsettled cell, more
        /// positions the farther it is from its target, and fires the clack
        /// count.</summary>
        public void Step()
        {
            int n = Glyphs.Length;
            int changed = 0;
            for (int i = 0; i < Target.Length; i++)
            {
                if (Target[i] == Shown[i]) continue;
                changed++;
                // Forward distance to the target, wrapping past the last glyph. With 87 glyphs,
                // Shown 80 and Target 5 give (5 + 87 - 80) % 87 = 12.
                int d = (Target[i] + n - Shown[i]) % n;
                // A far cell jumps several positions per step and a near one creeps. A distance of
                // 12 moves 7 positions, and 2 moves 1.
                int frames = d > 20 ? 9 : d > 10 ? 7 : d > 6 ? 4 : d > 3 ? 2 : 1;
                int step = Shown[i];
                for (int j = 0; j < frames; j++)
                {
                    step++;
                    if (step >= n) step = 0;
                    // Wrap early at the end of the block the target lies in
                    // (letters, umlauts, digits), and never show the two
                    // art cells at the end.
                    if (step == 27 && Target[i] < 27) step = 0;
                    else if (step == 30 && Target[i] < 30) step = 0;
                    else if (step == 40 && Target[i] < 40) step = 0;
                    // The last two glyphs are the art cells. A cell passing through them goes back
                    // to blank, so they only appear as a target or through SettleNow.
                    if (step >= n - 2) step = 0;
                }
                // If the block wraps carried the cell past its target, it lands on the target
                // rather than circling round again.
                if (d < (Target[i] + n - step) % n) step = Target[i];
                Shown[i] = (byte)step;
            }
            // Fires only when at least one cell was unsettled, so a settled board stays silent.
            if (changed > 0) OnKlack?.Invoke(changed);
        }

        /// <summary>Viewport x of column <paramref name="col"/> given the
        /// board origin.</summary>
        public static int CellX(int originX, int col) => originX + col * CellWidth;

        /// <summary>Viewport y of row <paramref name="row"/> given the
        /// board origin.</summary>
        public static int CellY(int originY, int row) => originY + row * CellHeight;

        /// <summary>Draw the cells from "room/klacker.gli",
        /// dimmed where a line is disabled.</summary>
        public void Draw(Screen2D s, int originX, int originY)
        {
            if (_glyphs == null) return;
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Columns; col++)
                {
                    int g = Shown[col + row * Columns];
                    // Index 0 is the blank and is never drawn, and an index outside the loaded set
                    // is skipped.
                    if (g <= 0 || g >= _glyphs.Length) continue;
                    var tex = LineDisabled[row] ? _dimGlyphs[g] : _glyphs[g];
                    if (tex != null)
                        s.Draw(tex, originX + col * CellWidth, originY + row * CellHeight);
                }
        }
    }
}
