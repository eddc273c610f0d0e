/*
 * Runs the museum director's conversation, which sells planes from the museum's stock and buys
 * planes back from the player. Open routes by Par1: 0 to 2 pick a stock slot, 100 to 103 resume
 * after a plane was picked in SellPlaneMenu, and other values lead to a greeting and choices. The
 * pick handler encodes two facts about the plane into Par1 and its id into Par2, and the sale
 * choice later reads Par2 back.
 */
using System;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.Rooms.Museum
{
    /// <summary>The museum director.</summary>
    [DialogScript(Talkers.Museum)]
    public sealed class MuseumDialog : DialogTree
    {
        public MuseumDialog() : base("Muse")
        {
            Open(d =>
            {
                var p = d.Player;
                if (d.Par1 >= 10_000) { d.Say(d.Par1); return; }

                // The museum's own stock.
                if (d.Par1 >= 0 && d.Par1 <= 2)
                {
                    // Par3 keeps the stock slot for choice 600, which buys that plane.
                    d.Par3 = d.Par1;
                    var used = d.World.UsedPlanes[d.Par1];
                    // An empty slot shows a value of 0.
                    d.Say(500, UiKit.Thousands(used?.MarketValue ?? 0));
                    return;
                }

                // A price question.
                if (d.Par1 >= 100 && d.Par1 <= 103)
                {
                    var pl = p.Planes.Find(d.Par2);
                    if (pl is null) { d.End(); return; }
                    d.Say(710 + d.Par1 - 100);
                    d.ShowNumbers(9_990_710 + d.Par1 - 100, UiKit.Thousands(PlaneMarket.SalePrice(pl)));
                    return;
                }

                if (d.Medium == DialogMedium.Phone) d.Say(101);
                else if (p.Extensions.ContainsKey("openat.museum.met")) d.Say(102);
                else d.Say(100);
                p.Extensions["openat.museum.met"] = true;
            });

            On(new[] { 100, 101, 102 }, d =>
            {
                if (d.Player.Extensions.ContainsKey("openat.museum.met2")) d.Choices(211, 213);
                else d.Choices(201, 203);
            });

            // The announcement and the museum's stock.
            On(new[] { 201, 211 }, d =>
                d.Say((d.Medium == DialogMedium.Phone ? 401 : 400) +
                       (d.Player.Extensions.ContainsKey("openat.museum.met2") ? 2 : 0)));

            On(new[] { 202, 212 }, d => d.Say(d.Player.Extensions.ContainsKey("openat.museum.met2") ? 701 : 700));

            On(new[] { 700, 701 }, d =>
            {
                // Over the phone no list is shown, so the choices are offered again.
                if (d.Medium == DialogMedium.Phone)
                {
                    if (d.Player.Extensions.ContainsKey("openat.museum.met2")) d.Choices(211, 213);
                    else d.Choices(201, 203);
                    return;
                }

                var menu = new SellPlaneMenu(d.World, d.Player, d.Stage.App.Ui.Kit, d.Assets);
                menu.Picked = (i, row) =>
                {
                    var pl = (Plane)row.Tag;
                    // Sponsored adds 2 and not sellable adds 1: 100 is sellable, 101 unsellable,
                    // 102 sponsored and sellable, 103 sponsored and unsellable; only the sellable
                    // cases reach 710 or 712 and the sell choices.
                    int dialogId = 100 + (pl.Sponsored ? 2 : 0) +
                                   (FlightPlanner.CanBeSold(d.World, pl) ? 0 : 1);
                    d.Stage.App.Rooms.Current?.StartDialog(Talkers.Museum, DialogMedium.Air, dialogId, pl.Id, -1);
                };
                d.OpenMenu(menu, 699, new UnityEngine.Vector2Int(320, 220), 0.1f);
            });

            On(500, d => d.Choices(600, 601));

            On(600, d =>
            {
                var r = d.World.Execute(new BuyUsedPlaneCommand(d.Player.Index, d.Par3));
                if (!r.Ok) { d.Say(6000); return; }
                d.End();
            });

            On(new[] { 710, 712 }, d => d.Choices(720, 721));

            On(720, d =>
            {
                // The plane is found by Par2, the id passed from the pick handler.
                d.World.Execute(new SellPlaneCommand(d.Player.Index, d.Par2));
                d.End();
            });
        }
    }
}
