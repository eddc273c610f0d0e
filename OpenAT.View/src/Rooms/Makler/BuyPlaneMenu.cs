/*
 * Builds the notepad list of plane types on sale and runs the conversation that sells them.
 * MaklerDialog routes by Par1: values of 10,000 and up are said directly, 130 to 133 resume the
 * talk after a row was picked, and anything else leads to a greeting. Picking a row in
 * BuyPlaneMenu restarts the dialog with a random Par1 of 130 to 133 and the row index as the next
 * argument, which TypeOf reads as Par2 to find the plane type. The offer lists one choice per
 * affordable quantity, and choices 141 to 145 buy that many planes through the world.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.Rooms.Makler
{
    /// <summary>A notepad list of the plane types on sale.</summary>
    public sealed class BuyPlaneMenu : NotepadListMenu
    {
        /// <summary>
        /// Kept in the same order as Rows, so a row index from the tip callback or a pick indexes
        /// this list directly.
        /// </summary>
        public readonly List<PlaneType> Types;

        public BuyPlaneMenu(World w, GameAssets assets) : base(MenuIds.BuyPlane, "gli/list.gli")
        {
            Types = PlaneMarket.BrokerList(w);
            Title0 = assets.StdText.Get("Schd", 1601);
            Title1 = " ";
            foreach (var t in Types) Rows.Add(new Row { Name = t.Name, Value = "", Tag = t });

            // Draws the hovered row's info box 8 px right and 6 px down, through
            // PlaneTips.DrawType with a width of 166.
            DrawTip = (s, x, y, i) =>
                PlaneTips.DrawType(s, App.Assets, Kit, x + 8, y + 6, Types[i], 166);
        }
    }

    /// <summary>The plane broker.</summary>
    [DialogScript(Talkers.Makler)]
    public sealed class MaklerDialog : DialogTree
    {
        public static readonly int[] Quantities = OpenAT.Sim.Fleet.PurchaseQuantities.Allowed;

        /// <summary>
        /// A lasting per-player flag, unlike TalkedToA, so it separates a first meeting from later
        /// ones.
        /// </summary>
        private static bool Met(Player p) => p.Extensions.ContainsKey("openat.makler.met");

        public MaklerDialog()
            : base("Makl")
        {
            Open(d =>
            {
                if (d.Par1 >= 10_000) { d.Say(d.Par1); return; }

                if (d.Par1 >= 130 && d.Par1 <= 133)
                {
                    var t = TypeOf(d);
                    if (t is null || !d.Player.CanAfford(t.Price)) { d.Say(6000); return; }
                    d.Say(d.Par1);
                    return;
                }

                var p = d.Player;
                // The greeting is picked in this order: phone call 82, TalkedToA already set 83,
                // met before 81, otherwise 80.
                if (d.Medium == DialogMedium.Phone) d.Say(82);
                else if (d.TalkedToA) d.Say(83);
                else if (Met(p)) d.Say(81);
                else d.Say(80);
                // Set only on the greeting path; the early returns above leave both flags
                // untouched.
                d.TalkedToA = true;
                p.Extensions["openat.makler.met"] = true;
            });

            On(new[] { 80, 81, 83, 110, 150, 170 }, d =>
            {
                // Over the phone these lines end the talk instead of offering choices 100 to 103.
                if (d.Medium == DialogMedium.Phone) { d.End(); return; }
                d.Choices(100, 103);
            });

            On(82, d => d.Choices(1100, 1103));

            On(100, d => d.Say(d.Medium == DialogMedium.Phone ? 121 : 120));

            // Opens the plane list.
            On(120, d =>
            {
                var menu = new BuyPlaneMenu(d.World, d.Assets);
                menu.Picked = (i, row) =>
                {
                    var g = d.Stage.App.Rooms.Current;
                    // Range(0, 4) on integers excludes 4, so Par1 is one of 130 to 133; the row
                    // index i goes along for TypeOf.
                    g?.StartDialog(Talkers.Makler, DialogMedium.Air, 130 + UnityEngine.Random.Range(0, 4), i, -1);
                };
                d.OpenMenu(menu, -1, null, 1f);
            });

            On(1100, d => d.Say(1200));
            On(new[] { 101, 1101 }, d => d.Say(110));
            On(new[] { 102, 1102 }, d => d.Say(170));

            // The offer for the chosen type.
            On(130, 133, (d, id) =>
            {
                var t = TypeOf(d);
                if (t is null || !d.Player.CanAfford(t.Price)) { d.Say(6000); return; }
                // One row per affordable quantity; the list stops at the first unaffordable one.
                var texts = new List<object> { "" };
                int rows = 0;
                foreach (int q in Quantities)
                {
                    // The product is computed in long. Example: if only the first two quantities
                    // are affordable, rows is 2, the choices run 140 to 142, and texts holds ""
                    // for 140 plus two totals.
                    if (d.Player.CanAfford((long)t.Price * q)) { texts.Add(UiKit.Thousands((long)t.Price * q)); rows++; }
                    else break;
                }
                d.Choices(140, 140 + rows, ChoiceArgs.OnePerOption, texts.ToArray());
            });

            On(140, d => d.Say(160));

            On(141, 145, (d, id) =>
            {
                var t = TypeOf(d);
                // Choice 141 maps to Quantities[0], 142 to Quantities[1], and so on, in the order
                // the offer rows were built.
                int q = Quantities[id - 141];
                if (t is null || !d.World.Execute(new BuyPlaneCommand(d.Player.Index, t.Id, q)).Ok) { d.Say(6000); return; }
                d.Say(150);
            });
        }

        // The type picked from the broker's list.
        private static PlaneType TypeOf(DialogSession d)
        {
            // The list is fetched again, so Par2 names the picked type only while BrokerList gives
            // the same order as when the menu was built; a negative or out-of-range Par2 gives
            // null.
            var list = PlaneMarket.BrokerList(d.World);
            return d.Par2 >= 0 && d.Par2 < list.Count ? list[d.Par2] : null;
        }
    }
}
