/*
 * Handles the NASA office conversation by mapping line ids to handlers that say a line, let the
 * player speak or offer a range of choices. Open picks the greeting from Par1: 0 when entering, 1
 * when clicking the man, 2 for the farewell, or any id of 10000 or more said directly. Menu ids
 * come from B, which combines the mission kind (rocket or station) with the medium (phone adds
 * 100). Kiosk entries call Buy, which runs BuySpacePartCommand. After that it says a success line,
 * says a line coded in the failure reason, or redraws the kiosk, which reads the player's
 * RocketFlags bits to pick the menu stage.
 */
using System;
using System.Linq;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Items;
using OpenAT.Sim.Staff;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.Rooms.Nasa
{
    /// <summary>
    /// The NASA office dialog. Space parts are sold from two kiosks: rocket
    /// parts or station parts, depending on the mission.
    /// </summary>
    [DialogScript(Talkers.Nasa)]
    public sealed class NasaDialog : DialogTree
    {
        // Phone vs in person: the game forks 100 entries up here.
        private static bool Rocket(DialogSession d) => SpaceParts.IsRocketMission(d.World.Difficulty);
        private static int Phone(DialogSession d) => d.Medium == DialogMedium.Phone ? 100 : 0;
        /// <summary>
        /// Rocket in person 2000, rocket by phone 2100, station in person 2200, station by phone
        /// 2300.
        /// </summary>
        private static int B(DialogSession d) => (Rocket(d) ? 2000 : 2200) + Phone(d);
        private static int Flags(DialogSession d) => d.Player.Counters.RocketFlags;

        public NasaDialog() : base("Nasa")
        {
            Open(d =>
            {
                var p = d.Player;
                switch (d.Par1)
                {
                    // Par1 0 comes from NasaRoom.OnRoomEnter.
                    case 0: d.Say(500); return;
                    case 2: d.Say(9999); return;
                    default:
                    if (d.Par1 >= 10000) { d.Say(d.Par1); return; }
                    // Greeting order: phone first, then already talked this visit, then met
                    // before, then first meeting. Case 1 lands here.
                    if (d.Medium == DialogMedium.Phone) d.Say(1001);
                    else if (d.TalkedToA) d.Say(1003);
                    else if (p.Extensions.ContainsKey("openat.nasaMet")) d.Say(1002);
                    else d.Say(1000);
                    d.TalkedToA = true;
                    // Set after choosing the greeting, so 1000 is said only once per player.
                    p.Extensions["openat.nasaMet"] = true;
                    break;
                }
            });
            // Root menu 1000..1003.
            On(1000, 1003, (d, _) => d.Choices(B(d), B(d) + 3));

            // 2000/2100/2200/2300 → 3000.
            On(new[] { 2000, 2100, 2200, 2300 }, d => d.Say(3000));
            On(3000, d => d.PlayerSays(3001));
            On(3001, d => d.Say(3002));
            // Starts at B+1, so the topic just heard is no longer offered.
            On(3002, d => d.Choices(B(d) + 1, B(d) + 3));

            // 2001/2101 → 4000.
            On(new[] { 2001, 2101 }, d => d.Say(4000));
            On(4000, d => d.Say(4001));
            On(4001, d => d.Say(4002));
            On(4002, d => d.Say(4003));
            // These are the rocket menu ids, with the phone offset added.
            On(new[] { 4003, 5003, 5107 }, d => d.Choices(2002 + Phone(d), 2003 + Phone(d)));

            // 2201/2301 → 4100.
            On(new[] { 2201, 2301 }, d => d.Say(4100));
            On(4100, d => d.Say(4101));
            On(4101, d => d.Say(4102));
            On(4102, d => d.Say(4103));
            On(new[] { 4103, 8003, 8105, 8202 }, d => d.Choices(B(d) + 2, B(d) + 3));

            // Rocket kiosk (5000..5106). After a buy the menu redraws with what's left.
            On(new[] { 2002, 2102, 7000, 5096, 5097, 5098, 5099, 5196, 5197 }, RocketShop);
            for (int sid = 5000; sid <= 5106; sid++)
            {
                // Each id gets its own local bit, so every lambda buys its own part; ids for which
                // RocketBitOfMenu returns a negative value get no handler.
                int bit = SpaceParts.RocketBitOfMenu(sid);
                if (bit >= 0)
                    On(sid, d => Buy(d, bit, 5099));
            }

            // Station kiosk (8000..8201).
            On(new[] { 2202, 2302, 8300, 8301, 8302 }, d => StationShop(d));
            On(8000, 8002, (d, id) => Buy(d, StationBit(id), 8302));
            On(8100, 8104, (d, id) => Buy(d, StationBit(id), 8302));
            On(8200, 8201, (d, id) => Buy(d, StationBit(id), 8302));

            // 2003/2103/2203/2303 → 6000.
            On(new[] { 2003, 2103, 2203, 2303 }, d => d.Say(6000));

            // End: your own face goes back, then leave the room.
            On(9999, d => { d.End(); d.Stage.App.Advisors.HidePlayer = false; (d.Stage as NasaRoom)?.LeaveNow(); });
        }

        /// <summary>Redraw the rocket kiosk.</summary>
        private static void RocketShop(DialogSession d)
        {
            // Until all three low bits are owned, the first rocket stage (5000..5003) is offered;
            // after that, 5100..5107.
            if ((Flags(d) & 0b111) != 0b111)
                d.Choices(5000, 5003);
            else
                d.Choices(5100, 5107);
        }

        /// <summary>Redraw the space station kiosk.</summary>
        private static void StationShop(DialogSession d)
        {
            int flags = Flags(d);
            // Bits 3..7 all set open the last stage, otherwise bits 0..2 all set open the middle
            // one. For example, flags 0b00000111 give 8100..8105.
            if ((flags & 0b11111000) == 0b11111000) d.Choices(8200, 8202);
            else if ((flags & 0b111) == 0b111)      d.Choices(8100, 8105);
            else                                    d.Choices(8000, 8003);
        }

        /// <summary>Execute the buy; react by outcome.</summary>
        private static void Buy(DialogSession d, int bit, int success)
        {
            var result = d.World.Execute(new BuySpacePartCommand(d.Player.Index, bit));
            if (result.Ok)
            {
                d.Stage.App.Audio.Play("SOUND/taeterae.raw");
                // NasaRoom's clips 7..11 return TipNow from Decide, and its clip 12 resets it to
                // -1 when starting.
                if (d.Stage is NasaRoom room) room.TipNow = 12;
                d.Say(success);
            }
            else if (result.Reason != null && result.Reason.StartsWith("nasa-")
                     && int.TryParse(result.Reason.Substring(5), out int line))
                d.Say(line);                              // 5196/5197/8300 — back to the same menu
            else if (Rocket(d)) RocketShop(d);
            else StationShop(d);
        }

        /// <summary>
        /// 8000..8002 map to bits 0..2, 8100..8104 to bits 3..7, and 8200..8201 to bits 8..9. For
        /// example, 8101 gives 4.
        /// </summary>
        private static int StationBit(int id) => id < 8100 ? id - 8000
            : id < 8200 ? 3 + (id - 8100)
            : 8 + (id - 8200);
    }
}
