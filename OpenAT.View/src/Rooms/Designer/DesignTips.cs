using System;
using OpenAT.Sim.Data;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;


namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The rows a card shows about a design, labelled with the standard
    /// texts.
    /// </summary>
    public static class DesignTips
    {
        /// <summary>One tip-block text, read verbatim.</summary>
        private static string Std(GameAssets a, string g, int id) => a.StdText.Get(g, id) ?? "";

        /// <summary>
        /// The design's name as the title, then its figures in rows below,
        /// label on the left and value beside it.
        /// </summary>
        public static void Draw(Screen2D s, GameAssets a, UiKit kit, int x, int y,
                                PlaneDesign d, PlaneDesignCatalog cat)
        {
            // A null design draws nothing, not even the title.
            if (d == null) return;
            BitmapFont f = kit.SmallBlack;
            DesignStats st = d.Stats(cat);
            f.Draw(s, x + 6, y + 6, d.Name);

            int lx = x + 6, ly = y + 43;
            // Rows share ly, so each ly += adds a gap to every row after it: 4 after range, 11
            // after speed, 19 after burn, 4 before cost.
            void Row(int dy, int label, string value)
            {
                f.Draw(s, lx, ly + dy, Std(a, "Plne", label));
                f.Draw(s, lx + 70, ly + dy, value);
            }
            Row(0, 1000, $"{st.Seats}");
            // The UnitT row is fed Seats / 10 with integer division, so 156 seats gives 15.
            Row(11, 1017, UiKit.Unit(UiKit.UnitT, st.Seats / 10));
            Row(22, 1001, UiKit.Unit(UiKit.UnitKm, st.Range));
            ly += 4;
            Row(33, 1002, UiKit.Unit(UiKit.UnitKmh, st.Speed));
            ly += 11;
            Row(44, 1008, UiKit.Unit(UiKit.UnitL, st.Tank));
            Row(55, 1009, UiKit.Unit(UiKit.UnitLh, st.Burn));
            ly += 19;
            Row(66, 1010, $"{st.Pilots}");
            Row(77, 1011, $"{st.Attendants}");
            ly += 4;
            Row(88, 1012, UiKit.Money(st.Cost));
        }
    }
}
