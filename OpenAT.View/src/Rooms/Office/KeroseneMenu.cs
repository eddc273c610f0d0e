/*
 * Shows the local player's kerosene tank as a popup: Draw prints the world reservoir level and the
 * player's tank price, capacity and contents as label/value rows, then a toggle line and a close
 * line. Update tests the same two bands that Draw highlights, measured against the pointer
 * position relative to the popup. A left press on the upper band sends a command that flips the
 * tank's open flag, and a press on the lower band closes the menu. The toggle band does nothing
 * while the tank holds nothing.
 */
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Office
{
    // the kerosene tank window
    public sealed class KeroseneMenu : PopupMenu
    {
        private const string Lib = "gli/oilmenu.gli";

        public override int Type { get { return MenuIds.Kerosin; } }
        public override Vector2Int Size { get { return new Vector2Int(256, 199); } } // oilmenu.gli 0,0-255,198

        public override Texture Background { get { return Assets.Texture(Lib, "OILMENU"); } }

        private Player P => App.Session.Local;
        /// <summary>
        /// Contents of zero or less count as empty; that disables the toggle band in Update and
        /// selects text 1012 in Draw.
        /// </summary>
        private bool Empty => P.TankContents <= 0;

        public override void Update(InputState input, Vector2Int l)
        {
            // The bands are evaluated before the button check, and their rectangles match the
            // hover bands drawn in Draw, so what lights up is what reacts.
            bool open = !Empty && Hot(l, 18, 98, 255, 118);
            bool close = Hot(l, 18, 141, 255, 173);
            if (!input.LeftDown)
                return;
            if (open)
            {
                // The toggle goes through the world's command path instead of setting TankOpen
                // here, and it passes the inverse of the current flag.
                App.Session.World.Execute(new SetTankOpenCommand(P.Index, !P.TankOpen));
                App.Audio.Play("SOUND/click.raw", 1f);
            }
            else if (close)
                Close();
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            var f = Kit.SmallBlack;

            void Row(int ry, string label, string value)
            {
                f.Draw(s, x + 18, y + ry, label, TextAlign.Left);
                f.Draw(s, x + 160, y + ry, value, TextAlign.Left);
            }

            var w = App.Session.World;
            f.Draw(s, x + 18, y + 8, Std("Tank", 1000), TextAlign.Left);
            Row(28, Std("Tank", 1030), UiKit.Money(w.Kerosene)); // reservoir level
            Row(41, Std("Tank", 1031), UiKit.Money((long)P.TankPrice)); // price per barrel
            Row(58, Std("Tank", 1001), UiKit.Thousands(P.Tank) + " Barrel");
            // Long arithmetic keeps contents times 100 from overflowing int; e.g. 3,000 of 12,000
            // barrels gives 300,000 / 12,000 = 25%. A zero capacity shows 0% instead of dividing
            // by zero.
            int percent = P.Tank > 0 ? (int)(P.TankContents * 100L / P.Tank) : 0;
            Row(71, Std("Tank", 1002), UiKit.Thousands(P.TankContents) + " Barrel (" + percent + "%)");

            if (!Empty && l.x >= 18 && l.x <= 255 && l.y >= 98 && l.y <= 118)
                HoverBand(s, new RectInt(x + 14, y + 96, 230, 40));
            f.DrawBlock(s, new RectInt(x + 18, y + 100, 232, 40),
                Std("Tank", Empty ? 1012 : P.TankOpen ? 1011 : 1010), Color.white, TextAlign.Left);

            if (l.x >= 18 && l.x <= 255 && l.y >= 141 && l.y <= 173)
                HoverBand(s, new RectInt(x + 14, y + 140, 230, 16));
            f.Draw(s, x + 18, y + 143, Std("Tank", 1020), TextAlign.Left);
        }
    }
}
