/*
 * Scripts the marketing conversation. The opening line depends on how the dialog was entered, and
 * the player can then ask for an image report or buy an ad campaign. For a campaign, the ad type
 * is stored in Par1 and the size option in Par3, and for route ads a route comes from Par2; then
 * an AdCampaignCommand runs against the world. AdRouteMenu handles the route step: it lists the
 * player's rented routes and restarts this conversation at 3501, passing the picked route id.
 */
using System;
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Items;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Werbung
{
    /// <summary>Marketing's conversation tree.</summary>
    [DialogScript(Talkers.Werbung)]
    public sealed class WerbungDialog : DialogTree
    {
        /// <summary>
        /// Key stored in the player's Extensions once the player has met this talker; it outlives
        /// the visit, unlike TalkedToA.
        /// </summary>
        public const string MetKey = "openat.metWerbung";

        /// <summary>
        /// Builds six formatted prices for one ad type, one per size index 0 to 5, so each size
        /// option can show its own price.
        /// </summary>
        private static object[] Prices(int type)
        {
            var p = new object[6];
            for (int h = 0; h < 6; h++)
                p[h] = UiKit.Thousands(Advertising.PriceOf((AdType)type, h));
            return p;
        }

        public WerbungDialog() : base("Werb")
        {
            Open(d =>
            {
                var p = d.Player;
                // Some entry values in Par1 skip the greeting: 800 is the value the room's disk
                // click passes, and 8002 (offered only with WerbungTrust) grants the diskette.
                if (d.Par1 == 8001) { d.Say(8001); return; }
                if (d.Par1 == 800) { d.Say(p.WerbungTrust ? 8002 : 8000); return; }
                if (d.Par1 == 3501) { d.Say(3501); return; }
                // Entry values of 10000 or more end the conversation at once.
                if (d.Par1 >= 10000) { d.End(); return; }
                // Greeting priority: phone first, then an earlier talk on this visit, then any
                // earlier meeting, and otherwise the first-time line.
                if (d.Medium == DialogMedium.Phone) d.Say(1001);
                else if (d.TalkedToA) d.Say(1003);
                else if (p.Extensions.ContainsKey(MetKey)) d.Say(1002);
                else d.Say(1000);
                d.TalkedToA = true;
                p.Extensions[MetKey] = true;
            });

            On(new[] { 1000, 1001, 1002, 1003, 3400, 3401 }, d => d.Choices(2000, 2004));
            // Both menus offer the same items; the second menu starts at 2001, so the image report
            // (2000) is not offered again.
            On(new[] { 2500, 2501, 2502, 2503, 2504, 2505, 2506, 2507, 2508, 2509, 2520 }, d => d.Choices(2001, 2004));

            On(2000, d =>
            {
                // Image is clamped to ±1000 for the report. For example, 1500 reads as 1000, and
                // -250 shows the number 250; no number is shown at 0.
                int image = Mathf.Clamp(d.Player.Image, -1000, 1000);
                d.Say(Advertising.ImageReportText(image), d.Player.Airline);
                if (image != 0) d.ShowNumbers(9992050, (long)Math.Abs(image));
            });

            // Par1 holds the ad type for the rest of the purchase, and the handler at 118 clamps
            // it into the AdType range.
            On(2001, d => { d.Par1 = 0; d.Say(3000); });
            On(2003, d => { d.Par1 = 2; d.Say(3000); });
            On(2002, d => { d.Par1 = 1; d.Say(3500); });

            On(3500, d =>
            {
                if (d.Medium == DialogMedium.Phone) { d.Say(3400); return; }
                // A route ad needs a route, but the list menu opens only in person; on the phone
                // the conversation falls back to 3400.
                d.OpenMenu(AdRouteMenu.Create(d), 3400, null, 1f);
            });
            // Re-entry after a route pick forces the type back to 1, because this dialog start
            // does not carry over the earlier Par1.
            On(3501, d => { d.Par1 = 1; d.Say(3001); });
            On(3000, d => d.Say(3001));
            On(3001, d => d.Choices(4000, 4006, ChoiceArgs.OnePerOption, Prices(d.Par1)));
            // Each option's offset from 4000 is the size index, kept in Par3 and mirrored into the
            // 5000-range reply.
            On(4000, 4005, (d, id) => { d.Par3 = id - 4000; d.Say(5000 + (id - 4000)); });
            On(5000, 5005, (d, id) =>
            {
                int type = id - 5000;
                var adType = (AdType)Mathf.Clamp(d.Par1, 0, (int)AdType.Special);
                // Only route campaigns pass Par2; every other type sends 0 as the route.
                var r = d.World.Execute(new AdCampaignCommand(d.Player.Index, adType, type,
                    adType == AdType.Route ? d.Par2 : 0));
                if (!r.Ok) { d.Say(6000); return; }
                // On success the reply 3401 leads back to the main choice list.
                d.Say(3401);
            });
            On(8001, d => d.End());
            // Grants the diskette item, which also hides the disk hotspot in the room.
            On(8002, d => { d.World.Execute(new ReceiveRewardCommand(d.Player.Index, ItemId.Diskette)); d.End(); });
        }
    }

    public static class AdRouteMenu
    {
        /// <summary>Lists the player's rented routes with their image
        /// (`gli/listrout.gli`); picking one continues the conversation.</summary>
        public static NotepadListMenu Create(DialogSession d)
        {
            var w = d.World; var p = d.Player;
            var menu = new NotepadListMenu(MenuIds.AdRoute, "gli/listrout.gli");
            var ops = w.OperationsBridge;
            // Route ids with no matching entry in the world's route data are skipped, so they
            // don't produce blank rows.
            foreach (int id in ops.RentedRouteIds(w, p))
            {
                var r = w.Data.Routes.Find(x => x.Id == id);
                if (r == null) continue;
                menu.Rows.Add(new NotepadListMenu.Row
                {
                    Name = Name(w, r.FromCity) + " - " + Name(w, r.ToCity),
                    Value = ops.GetRouteImage(w, p, id) + "%",
                    Tag = id,
                });
            }
            // The stage is captured now because Picked runs later; the conversation restarts only
            // when that stage is a RoomScreen.
            var stage = d.Stage;
            menu.Picked = (_, row) =>
            {
                if (stage is OpenAT.View.Rooms.Framework.RoomScreen room)
                    room.StartDialog(Talkers.Werbung, DialogMedium.Air, 3501, (int)row.Tag);
            };
            return menu;
        }

        private static string Name(World w, int cityId)
        {
            // Linear search; an unknown city id shows "?" rather than failing.
            foreach (var c in w.Data.Cities.All) if (c.Id == cityId) return c.Name;
            return "?";
        }
    }
}
