/*
 * Turns a click on a status-bar item into a simulation command and then into the matching view
 * reaction: a dialog, a menu, a screen change or nothing. Use first tries the pliers' power cut on
 * an office. It then runs UseItemCommand with the room context and reads the ItemUsed left in
 * Result to decide what to open. Drop runs DropItemCommand and leaves the laptop room when the
 * laptop itself is dropped there.
 */
using OpenAT.View.Rooms;
using OpenAT.View.Rooms.Framework;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Items;
using OpenAT.View.Boot;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Items
{
    /// <summary>
    /// استخدام بند الحقيبة وإسقاطه من أي غرفة.
    /// </summary>
    public static class ItemUseView
    {
        /// <param name="slot">موضع العنصر</param>
        /// <param name="item">رمز العنصر</param>
        /// <param name="room">رقم الغرفة الحالية</param>
        /// <param name="partner">المُحاور المعتاد لهذه الغرفة</param>
        public static void Use(IStatusBarHost host, int slot, int item, int room, int partner)
        {
            GameApp app = host.App;
            GameSession? session = app.Session;
            if (session == null) return;
            World w = session.World;
            Player p = session.Local;
            // The pliers in a rival's office cut its power; where the command refuses (the own
            // office, an office already dark) they are used as anywhere else.
            if (item == ItemId.Pliers && RoomIds.IsOffice(room)
                && w.Execute(new CutOfficePowerCommand(p.Index, room / 10 - 1)).Ok)
                return;

            // Tells the command where the item is used, whether the room has a talker to hand it
            // to (a negative partner means none), and whether a dialog or menu already covers the
            // screen.
            var ctx = new ItemUseContext
            {
                Room = room,
                HasPartner = partner >= 0,
                DialogOrMenuOpen = host.IsDialogOpen || (host.Menus?.IsOpen ?? false),
            };
            var cmd = new UseItemCommand(p.Index, slot, ctx);
            CommandResult r = w.Execute(cmd);
            ItemUsed? u = cmd.Result;
            // A refused command, or one that left no result, ends here before any sound or UI.
            if (!r.Ok || u == null) return;

            if (u.Sound != null)
                app.Audio.Play("SOUND/" + u.Sound);

            // موضع البند في شريط الحالة.
            var hot = new Vector2Int(248 + 60 * slot, 446);

            switch (u.Outcome)
            {
                case ItemUseOutcome.Dialog:
                    // Only a RoomScreen can host a dialog; other hosts get the command's effect
                    // with no conversation.
                    if (host is RoomScreen roomScreen)
                        roomScreen.StartDialog(partner, DialogMedium.Air, u.DialogPar);
                    break;

                case ItemUseOutcome.Processing:
                    if (u.DialogPar > 0 && host is RoomScreen rs)
                    {
                        // The talker is chosen by room, so the item goes to that room's owner
                        // rather than the default partner. A negative result starts no dialog.
                        int dialogPartner = AppliedTalker(u.DialogPar, room, partner);
                        if (dialogPartner >= 0)
                            rs.StartDialog(dialogPartner, DialogMedium.Air, u.DialogPar);
                    }
                    // The leave request only applies when the laptop room is the one showing.
                    if (u.Screen == "leave-laptop" && host.App.Rooms.CurrentRoom == RoomIds.Laptop)
                        host.App.Rooms.Leave();
                    break;

                case ItemUseOutcome.Menu:
                    host.Menus?.Open(RequestMenu.Create(u.RequestId), hot, 0.17f);
                    break;

                case ItemUseOutcome.Screen:
                    // Screen names not listed here change nothing in the view.
                    switch (u.Screen)
                    {
                        case "laptop":
                            host.App.Rooms.Enter(RoomIds.Laptop);
                            break;
                        case "phonebook":
                        case "office-phone":
                            host.Menus?.Open(new FilofaxMenu(2), hot, 0.17f);
                            break;
                        case "filofax":
                            host.Menus?.Open(new FilofaxMenu(1), hot, 0.17f);
                            break;
                    }
                    break;
            }
        }

        /// <summary>المُحاور الذي يتلقى البند في كل غرفة.</summary>
        static int AppliedTalker(int par, int room, int partner) => room switch
        {
            RoomIds.Ricks => par == 800 ? Talkers.Trinker : partner,
            RoomIds.Kiosk => Talkers.Kiosk,
            RoomIds.ArabAir => Talkers.Arab,
            RoomIds.Werkstatt => Talkers.Mechaniker,
            RoomIds.DutyFree => Talkers.DutyFree,
            RoomIds.Fracht => Talkers.Fracht,
            RoomIds.Sabotage => Talkers.Sabotage,
            RoomIds.Werbung => Talkers.Werbung,
            _ => partner,
        };

        /// <summary>يُسقط العنصر من موضعه.</summary>
        public static void Drop(GameApp app, Player p, int slot)
        {
            World? w = app.Session?.World;
            if (w == null) return;
            // Read before the command runs, since the laptop check below needs what the slot held
            // before the drop.
            int item = p.Items[slot];
            var cmd = new DropItemCommand(p.Index, slot);
            if (!w.Execute(cmd).Ok) return;
            if (item == ItemId.Laptop && app.Rooms.CurrentRoom == RoomIds.Laptop)
                app.Rooms.Leave();
        }
    }
}
