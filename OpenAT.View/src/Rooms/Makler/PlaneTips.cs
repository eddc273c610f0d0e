/*
 * Draws the text body of info boxes for plane types and for single planes, as label and value rows
 * in the small black font. Both draw methods share one layout: a header of names, then rows at
 * fixed offsets from a base y that is raised between groups to leave gaps. Labels come from the
 * "Plne" text group through Std, and values are formatted with the UiKit unit and money helpers.
 */
using System;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.Rooms.Makler
{
    /// <summary>Info box bodies for plane types and planes.</summary>
    public static class PlaneTips
    {
        // The value column starts 70 px from the label.
        private const int ValueX = 70;

        /// <summary>
        /// A missing text becomes an empty label instead of null.
        /// </summary>
        private static string Std(GameAssets a, string grp, int id) => a.StdText.Get(grp, id) ?? "";

        /// <summary>
        /// Label at x and value 70 px to its right, on the same y.
        /// </summary>
        private static void Row(Screen2D s, UiKit kit, int x, int y, string label, string value)
        {
            kit.SmallBlack.Draw(s, x, y, label);
            kit.SmallBlack.Draw(s, x + ValueX, y, value);
        }

        /// <summary>A plane type: line one the manufacturer, line two the model.</summary>
        public static void DrawType(Screen2D s, GameAssets a, UiKit kit, int x, int y, PlaneType t, int width = 196)
        {
            if (t is null) return;
            kit.SmallBlack.Draw(s, x, y, t.Manufacturer ?? "");
            kit.SmallBlack.Draw(s, x, y + 12, t.Name ?? "");
            // Rows start 37 px below y. Traced with y = 0: seats 37, the 1017 row 48, range 59,
            // speed 74, thrust 85, tank 96, burn 107, pilots 137, attendants 148, price 163; the
            // increments to b make the gaps between groups.
            int b = y + 22 + 15;
            Row(s, kit, x, b,       Std(a, "Plne", 1000), t.Seats.ToString());
            // Integer division by 10, so 155 seats show 15.
            Row(s, kit, x, b + 11,  Std(a, "Plne", 1017), UiKit.Unit(UiKit.UnitT, t.Seats / 10));
            Row(s, kit, x, b + 22,  Std(a, "Plne", 1001), UiKit.Unit(UiKit.UnitKm, t.Range));
            b += 4;
            Row(s, kit, x, b + 33,  Std(a, "Plne", 1002), UiKit.Unit(UiKit.UnitKmh, t.Speed));
            b += 11;
            Row(s, kit, x, b + 33,  Std(a, "Plne", 1007), UiKit.Unit(UiKit.UnitKn, t.Thrust));
            Row(s, kit, x, b + 44,  Std(a, "Plne", 1008), UiKit.Unit(UiKit.UnitL, t.TankSize));
            Row(s, kit, x, b + 55,  Std(a, "Plne", 1009), UiKit.Unit(UiKit.UnitLh, t.FuelBurn));
            b += 19;
            Row(s, kit, x, b + 66,  Std(a, "Plne", 1010), t.Pilots.ToString());
            Row(s, kit, x, b + 77,  Std(a, "Plne", 1011), t.Attendants.ToString());
            b += 4;
            Row(s, kit, x, b + 88,  Std(a, "Plne", 1012), UiKit.Money(t.Price));
        }

        /// <summary>An actual plane.</summary>
        public static void DrawPlane(Screen2D s, GameAssets a, UiKit kit, int x, int y,
            Plane p, long? price = null, int width = 196, string extraLabel = null, string extraValue = null,
            bool ownPlane = false, bool computerOwned = false, int contentsDy = 22)
        {
            if (p is null) return;
            kit.SmallBlack.Draw(s, x, y, p.Name ?? "");
            int plineY = y + contentsDy;
            kit.SmallBlack.Draw(s, x, plineY - 5, p.Maker ?? "");
            kit.SmallBlack.Draw(s, x, plineY + 7, p.Model ?? "");
            // The header and rows move down with contentsDy. Traced with y = 0 and the default 22:
            // seats 49, speed 86, tank 97, burn 108, condition 123, pilots 138, attendants 149,
            // price 164, year 175, extra row 186.
            int b = plineY + 27;
            Row(s, kit, x, b,       Std(a, "Plne", 1000), p.Seats.ToString());
            Row(s, kit, x, b + 11,  Std(a, "Plne", 1017), UiKit.Unit(UiKit.UnitT, p.Seats / 10));
            Row(s, kit, x, b + 22,  Std(a, "Plne", 1001), UiKit.Unit(UiKit.UnitKm, p.Range));
            b += 4;
            Row(s, kit, x, b + 33,  Std(a, "Plne", 1002), UiKit.Unit(UiKit.UnitKmh, p.Speed));
            Row(s, kit, x, b + 44,  Std(a, "Plne", 1008), UiKit.Unit(UiKit.UnitL, p.Tank));
            Row(s, kit, x, b + 55,  Std(a, "Plne", 1009), UiKit.Unit(UiKit.UnitLh, p.Burn));
            b += 4;
            // The 15 px added after this row are added whether it is drawn or not, so the crew
            // rows keep their place for any plane.
            if (ownPlane) Row(s, kit, x, b + 66, Std(a, "Plne", 1020), UiKit.Unit(UiKit.UnitPercent, p.Condition));
            b += 15;
            // Crew on board against the crew needed.
            var crew = Std(a, "Plne", 1014);
            // For computer-owned planes both numbers are the required crew; otherwise the crew on
            // board is set against it.
            long pilots = computerOwned ? p.Pilots : p.CrewPilots;
            long cabin = computerOwned ? p.Attendants : p.CrewAttendants;
            Row(s, kit, x, b + 66,  Std(a, "Plne", 1010),
                DialogText.Format(crew, pilots, (long)p.Pilots));
            Row(s, kit, x, b + 77,  Std(a, "Plne", 1011),
                DialogText.Format(crew, cabin, (long)p.Attendants));
            b += 4;
            // A passed price takes the place of the plane's market value.
            Row(s, kit, x, b + 88, Std(a, "Plne", 1012), UiKit.Money(price ?? p.MarketValue));
            Row(s, kit, x, b + 99, Std(a, "Plne", 1013), p.BuildYear.ToString());
            // An optional extra row.
            if (extraLabel != null) Row(s, kit, x, b + 110, extraLabel, extraValue);
        }
    }
}
