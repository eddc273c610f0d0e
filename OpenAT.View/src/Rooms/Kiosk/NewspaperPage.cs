/*
 * Draws one of the three newspapers at full size: its background, the headlines top to bottom, at
 * most one headline picture, and filler pieces in the space left. Draw makes two passes over the
 * paper's ten headline slots. The first looks for a location picture to pin to the bottom-right
 * corner. The second writes the text and, if nothing was placed yet, puts the first headline
 * picture inline below its text. The running y position ly carries the layout through text,
 * picture and filler, so later pieces appear only if earlier ones left room.
 */
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Kiosk
{
    /// <summary>
    /// رسم صفحة الجريدة المكبّرة: الخلفية والعناوين والصور المندمجة أو
    /// المنسوبة إلى موقع.
    /// </summary>
    public static class NewspaperPage
    {
        const string Lib = "room/kiosk.gli";

        /// <summary>بداية النص لكل جريدة.</summary>
        static readonly Vector2Int[] TextStart =
        {
            new( 8, 55), new( 3, 34), new(14, 44),
        };

        /// <summary>
        /// Text wraps between TextStart and these right and bottom limits, both relative to the
        /// page origin.
        /// </summary>
        static readonly Vector2Int[] TextMax =          // حدود النص لكل جريدة
        {
            new(165, 242), new(194, 290), new(170, 240),
        };

        /// <summary>صور منسوبة إلى موقع، تُرسم في أسفل الصفحة لا ضمن النص.</summary>
        static readonly string[] Located = { "PASSAG", "PILOT", "STEWARD", "TRASHP" };

        /// <summary>
        /// Matches by prefix and otherwise returns the full picture name. TRASHP pictures take a
        /// variant 0 to 3 from bits 48 and 49 of PictureOffset, so those bits holding 2 give
        /// TRASHP2. Unmatched names return null.
        /// </summary>
        static string LocatedName(Headline h)
        {
            foreach (string p in Located)
                if (h.Picture.StartsWith(p))
                    return p == "TRASHP" ? "TRASHP" + ((long)(h.PictureOffset >> 48 & 3)) : h.Picture;
            return null;
        }

        /// <summary>الصور المندمجة في النص.</summary>
        static readonly string[] Inline =
        {
            "FEUER", "REIFEN", "SALZ", "SKELETT", "SUPERMAN"
        };

        public static void Draw(Screen2D s, GameApp app, World w, int paper, int x, int y)
        {
            var a = app.Assets;
            var small = app.Ui.Kit.SmallBlack;
            bool art = HasPicture(w, paper);
            Texture2D tex = a.Texture(Lib, paper switch
            {
                1 => "PAPER2",
                0 => art ? "PAPER1" : "PAPER1A",
                _ => "PAPER3",
            });
            s.Draw(tex, x, y);

            int lx = TextStart[paper].x;
            // Paper 0 without any picture uses the PAPER1A background and starts its text 85
            // pixels lower.
            int ly = TextStart[paper].y + (paper == 0 && !art ? 85 : 0);
            int maxX = TextMax[paper].x, maxY = TextMax[paper].y;
            bool placed = false;

            // الصور المنسوبة إلى موقع: في الركن الأيمن السفلي من الصفحة.
            for (int i = 0; i < 10 && !placed; i++)
            {
                var h = w.Newspapers.Get(paper, i);
                if (h.IsEmpty || string.IsNullOrEmpty(h.Picture)) continue;
                string nm = LocatedName(h);
                if (nm == null) continue;
                placed = true;
                s.Draw(a.Texture(Lib, "PAPER3A"), x, y);
                Texture2D lt = a.Texture("gli/kioskloc.gli", nm);
                if (lt != null)
                    s.Draw(lt, x + tex.width - lt.width - 3, y + tex.height - lt.height);
            }

            for (int i = 0; i < 10; i++)
            {
                var h = w.Newspapers.Get(paper, i);
                if (h.IsEmpty) continue;
                string text = HeadlineText(app, h);
                // ly advances by what DrawBlock returns plus a 5-pixel gap. Once ly passes maxY,
                // the block gets zero height.
                if (!string.IsNullOrEmpty(text))
                    ly += small.DrawBlock(s, new RectInt(x + lx, y + ly, maxX - lx, Mathf.Max(0, maxY - ly)),
                        text, Color.white, TextAlign.Left) + 5;

                // The first headline with a picture gets it inline right after its own text,
                // provided no location picture was placed.
                if (!placed && !string.IsNullOrEmpty(h.Picture))
                {
                    placed = true;
                    ly = DrawInlinePicture(s, a, h, paper, x, y, lx, ly);
                }
            }

            if (placed && paper == 0)
            {
                var left = a.Texture(Lib, "PAPER1D");
                var right = a.Texture(Lib, "PAPER1E");
                // PAPER1D goes below the text only if it, PAPER1E and a 10-pixel margin still fit.
                // PAPER1E sits on the page bottom unless the text already reaches into it.
                if (ly < tex.height - left.height - right.height - 10)
                {
                    s.Draw(left, x, y + ly);
                    ly += left.height + 5;
                }
                if (ly - 5 < tex.height - right.height)
                    s.Draw(right, x, y + tex.height - right.height);
            }

            if (paper == 1)
            {
                // The pieces stack in this order while each fits with a 10-pixel margin. One that
                // does not fit is skipped, and a shorter later one may still go in.
                foreach (var name in new[] { "PAPER2A", "PAPER2D", "PAPER2C", "PAPER2B" })
                {
                    var piece = a.Texture(Lib, name);
                    if (ly < tex.height - piece.height - 10)
                    {
                        s.Draw(piece, x, y + ly);
                        ly += piece.height + 5;
                    }
                }
                // رسم الطقس بحسب اليوم.
                int v = w.Clock.Date % 6 + 1;
                s.Draw(a.Texture(Lib, "WET0" + v), x + 134, y + 4);
            }
        }

        /// <summary>يرسم الصورة المندمجة ويُرجع موضع النص التالي.</summary>
        static int DrawInlinePicture(Screen2D s, GameAssets a, Headline h, int paper,
            int x, int y, int px, int py)
        {
            string p = h.Picture;
            // Location pictures are drawn in the corner by Draw, never inline, so the text
            // position comes back unchanged.
            if (LocatedName(h) != null) return py;
            foreach (var k in Inline)
            {
                if (p != k) continue;
                var pic = a.Texture("gli/kiosks.gli", k);
                // On paper 0 the picture sits 37 pixels in, with PAPER1B at the page's left edge
                // beside it and PAPER1C 3 pixels under PAPER1B.
                if (paper == 0)
                {
                    s.Draw(pic, x + px + 37, y + py);
                    var m1 = a.Texture(Lib, "PAPER1B");
                    s.Draw(m1, x, y + py);
                    s.Draw(a.Texture(Lib, "PAPER1C"), x, y + py + m1.height + 3);
                }
                else s.Draw(pic, x + px + 10, y + py);
                return py + pic.height + 5;
            }
            if (h.Picture is "INTRVIEW" or "STREIK")
            {
                var pic = a.Texture(Lib, h.Picture);
                s.Draw(pic, x + px + 10, y + py);
                return py + pic.height + 5;
            }
            foreach (var k in PlayerPics)
            {
                if (p != k) continue;
                // PictureOffset / 100 keeps its low two bits to pick one of four libraries: an
                // offset of 250 gives 2, so gli/kioskp3.gli.
                int expo = (int)(h.PictureOffset / 100) & 3;
                s.Draw(a.Texture(Lib, "PAPER2A"), x + px - 3, y + py);
                var pic = a.Texture($"gli/kioskp{expo + 1}.gli", k);
                s.Draw(pic, x + px + 47, y + py);
                return py + pic.height + 5;
            }
            // An unknown picture name draws nothing and leaves the position as it was.
            return py;
        }

        /// <summary>صور اللاعبين.</summary>
        static readonly string[] PlayerPics =
        {
            "1", "2", "3", "4", "LIEBSTE", "PLANES", "GELD", "ROUTEN"
        };

        /// <summary>
        /// True when any of the paper's ten slots holds a non-empty headline with a picture. It
        /// picks paper 0's background in both Draw and KioskRoom.
        /// </summary>
        public static bool HasPicture(World w, int paper)
        {
            for (int i = 0; i < 10; i++)
            {
                var h = w.Newspapers.Get(paper, i);
                if (!h.IsEmpty && !string.IsNullOrEmpty(h.Picture)) return true;
            }
            return false;
        }

        public static string HeadlineText(GameApp app, Headline h)
        {
            // A nonzero TextId means a line from the Misc texts formatted with the headline's
            // arguments, and a missing text formats as an empty string. Otherwise the stored text
            // is used, with null giving an empty string.
            if (h.TextId != 0)
            {
                string raw = app.Assets.StdText.Get("Misc", h.TextId) ?? "";
                return UI.Dialog.DialogText.Format(raw, h.Args);
            }
            return h.Text ?? "";
        }
    }
}
