/*
 * Runs the duty-free shop: each frame, Hotspots registers click areas for the items ItemEngine
 * says are offered and records which one the pointer is over. DrawOverlay then draws that item's
 * tip card. The _tipItem, _tipX and _tipText fields carry this from Hotspots to DrawOverlay.
 * OnClick either buys through world commands, playing a pay sound on success, or starts the clerk
 * dialog with a parameter. DutyFreeDialog branches on that parameter, and some of its branches
 * execute commands that change the world.
 */
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;


namespace OpenAT.View.Rooms.DutyFree
{
    /// <summary>
    /// The duty-free shop (room 80, <c>room/dutyfree.gli</c>).
    /// </summary>
    [Room(RoomIds.DutyFree)]
    [Screens.ScreenName("dutyfree")]
    public sealed class DutyFreeRoom : RoomScreen
    {
        private const string Lib = "room/dutyfree.gli";

        // The lid, the woman and the objects.
        private const int ClickLaptop = 10;
        private const int ClickWoman = 111;
        private const int ClickGun = 400;
        private const int ClickFilofax = 500;
        private const int ClickPhone = 600;
        private const int ClickBeer = 700;
        private const int ClickHorseshoe = 800;
        private const int ClickCandy = 801;

        private SmackerPerson _woman;
        /// <summary>
        /// Below zero means no tip card this frame. Any value from zero up shows the card.
        /// </summary>
        private int _tipItem = -1;
        private int _tipX;
        /// <summary>
        /// Base for the tip's Item texts: title 1000+base, price 2000+base, description 3000+base.
        /// Beer's base of 700 reads texts 1700, 2700 and 3700.
        /// </summary>
        private int _tipText;
        protected override string Library => Lib;
        protected override string Background => "DUTYFREE";

        /// <summary>The Woman serves the trader clerks.</summary>
        protected override int DefaultDialogPartner => Talkers.DutyFree;

        /// <summary>
        /// Both are null when there is no session. Hotspots checks W before using either one.
        /// </summary>
        private World W => App.Session?.World;
        private Player P => App.Session?.Local;

        protected override void OnCreate()
        {
            int ox = 310, oy = 47;
            _woman = new SmackerPerson(Assets, App.Audio, 0);
            _woman.Clip(0, "DuKau.smk", ox, oy, Mood.Idle, "A6:0 A4:1 A3:2 E1:6 E1:7",
                2, 4, 0, 0, true, "dukau.raw");
            _woman.Clip(1, "DuBlase.smk", ox, oy, Mood.Idle, "A1:0", 1, 1, 0, 0, false, "dublase.raw");
            _woman.Clip(2, "DuNagelH.smk", ox, oy, Mood.Idle, "A1:3", 1, 1, 0, 0, false);
            _woman.Clip(3, "DuNagelF.smk", ox, oy, Mood.Idle, "A1:4", 5, 5, 0, 0, true, "dunagelf.raw");
            _woman.Clip(4, "DuNagelG.smk", ox, oy, Mood.Idle, "A6:3 A1:5 E1:5", 1, 1, 0, 0, true, null);
            _woman.Clip(5, "DuNagelZ.smk", ox, oy, Mood.Idle, "A1:0 E1:6 E1:7", 1, 1, 0, 0, false);
            _woman.Clip(6, "DuRede.smk", ox, oy, Mood.Talking, "A1:6 E1:7 E1:0");
            _woman.Clip(7, "DuRedeW.smk", ox, oy, Mood.Listening, "A9:7 A1:8 E1:6 E1:0");
            _woman.Clip(8, "DuRedeK.smk", ox, oy, Mood.Listening, "A1:7 E1:6 E1:0", 1, 1, 1, 1);
        }

        protected override void OnRoomEnter()
        {
            App.Audio.Play("SOUND/windchim.raw");
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
            => talker == Talkers.DutyFree ? _woman : null;

        public override void Animate(float dt) => _woman.Update(dt);

        private bool Offered(int item) => W != null && ItemEngine.Offered(W, P, item);

        /// <summary>
        /// This is the exact opposite of the condition under which DrawRoom paints OHNEHUF, so the
        /// hook is clickable only when that bitmap is not drawn.
        /// </summary>
        private bool HorseshoeOnHook => P != null && !P.HasItem(ItemId.Horseshoe) && !P.TrinkerTrust;
        /// <summary>
        /// The laptop stays on sale while the player owns none or owns one below quality 4.
        /// </summary>
        private bool LaptopForSale => P != null && (P.LaptopQuality < 4 || !P.HasItem(ItemId.Laptop));

        protected override void Hotspots(InputState input)
        {
            // Reset every frame, so the card disappears as soon as no hotspot reports the pointer.
            _tipItem = -1;
            if (W == null) return;

            // Tip runs only when Hot returns true. If several calls record a tip in one frame, the
            // last one wins.
            if (Offered(4) && Hot(258, 289, 361, 344, ClickBeer))              Tip(4, ClickBeer);
            if (Offered(1) && Hot(545, 334, 582, 439, ClickPhone))             Tip(1, ClickPhone);
            if (Offered(2) && Hot(346, 306, 445, 357, ClickFilofax))           Tip(2, ClickFilofax);
            if (Offered(14) && Hot(329, 247, 395, 309, ClickCandy))
                                                                               Tip(14, ClickCandy, 68);
            if (Offered(3) && Hot(280, 196, 350, 287, ClickGun))               Tip(3, ClickGun);
            Hot(399, 55, 492, 301, ClickWoman);
            // The non-short-circuit | makes both laptop rectangles register even when the first
            // returns true. The text base is the quality capped at 3, so quality 5 uses texts
            // 1003, 2003 and 3003.
            if (LaptopForSale && (Hot(448, 327, 542, 439, ClickLaptop) |
                                  Hot(396, 395, 542, 439, ClickLaptop)))
                Tip(-1, Mathf.Min(3, P.LaptopQuality));
            // No tip is recorded for the horseshoe.
            if (HorseshoeOnHook) Hot(11, 33, 42, 68, ClickHorseshoe);
            Exit(493, 52, 570, 224);
        }

        private void Tip(int item, int textBase, int x = 48)
        {
            // The laptop has no item number, so -1 is mapped to 1000 to keep the card visible.
            _tipItem = item < 0 ? 1000 : item;
            _tipText = textBase;
            _tipX = x;
        }

        protected override void OnClick(int id)
        {
            World w = W;
            Player pl = P;
            switch (id)
            {
                case ClickWoman:
                {
                    // Virus 1, 2 or 3 gives parameters 2000, 2010 or 2020, matching the dialog's
                    // laptop cases. Any other value gives 2, which has no case and falls to the
                    // default branch, where it says 1000.
                    int virus = pl.LaptopVirus;
                    if (virus >= 1 && virus <= 3)
                        StartDialog(Talkers.DutyFree, DialogMedium.Air, 2000 + ClickLaptop * (virus - 1));
                    else
                        StartDialog(Talkers.DutyFree, DialogMedium.Air, 2);
                    break;
                }
                // The dialog turns 800 into speech 802 when DutyTrust holds, and the handler for
                // 802 hands over the horseshoe.
                case ClickHorseshoe: StartDialog(Talkers.DutyFree, DialogMedium.Air, 800); break;
                case ClickCandy: StartDialog(Talkers.DutyFree, DialogMedium.Air, 3000); break;
                case ClickGun: Buy(ItemId.MachineGun); break;
                case ClickFilofax: Buy(ItemId.Filofax); break;
                case ClickPhone: Buy(ItemId.Phone); break;
                case ClickBeer: Buy(ItemId.Beer); break;
                case ClickLaptop:
                    // TooSoon leads to dialog case 1 and Owned to case 3. Empty does nothing. Any
                    // other state tries the purchase.
                    switch (ItemEngine.LaptopState(w, pl))
                    {
                        case ItemEngine.LaptopOffer.DayLimit:
                            StartDialog(Talkers.DutyFree, DialogMedium.Air,
                                2000 + ClickLaptop * (pl.LaptopVirus - 1));
                            break;
                        case ItemEngine.LaptopOffer.Owned:
                            StartDialog(Talkers.DutyFree, DialogMedium.Air, 3);
                            break;
                        case ItemEngine.LaptopOffer.TooSoon:
                            StartDialog(Talkers.DutyFree, DialogMedium.Air, 1);
                            break;
                        case ItemEngine.LaptopOffer.Empty:
                            break;
                        default:
                            if (w.Execute(new BuyLaptopCommand(pl.Index)).Ok)
                            {
                                App.Audio.Play("SOUND/pay.raw");
                                // Quality is read after the purchase. If it is still below 4, the
                                // dialog opens at 4, which says 1010.
                                if (pl.LaptopQuality < 4)
                                    StartDialog(Talkers.DutyFree, DialogMedium.Air, 4);
                            }
                            break;
                    }
                    break;
            }
        }

        private void Buy(int item)
        {
            // The pay sound plays only when the command reports Ok.
            if (W.Execute(new BuyDutyFreeCommand(P.Index, item)).Ok)
                App.Audio.Play("SOUND/pay.raw");
        }

        protected override void DrawRoom(Screen2D s)
        {
            int ox = RX;
            if (Offered(ItemId.MachineGun)) s.Draw(Assets.Texture(Lib, "KONTRA"), ox + 275, 197);
            if (P != null && (P.HasItem(ItemId.Horseshoe) || P.TrinkerTrust))
                s.Draw(Assets.Texture(Lib, "OHNEHUF"), ox + 14, 36);
            // TRANS is blended at alpha 90 before OPAQUE is drawn over the same spot.
            s.Draw(Assets.Texture(Lib, "TRANS"), ox + 432, 70, new Color32(255, 255, 255, 90));
            s.Draw(Assets.Texture(Lib, "OPAQUE"), ox + 432, 70);
            // This is the same date/sale test that dialog step 1002 uses to choose 1003 over 1004.
            if (W != null && (W.Clock.Date <= 7 || W.Items.LaptopSoldTo != -1))
                s.Draw(Assets.Texture(Lib, "SCHILDE"), ox + 434, 387);
            _woman.Draw(s, ox, 0);
        }

        protected override void DrawOverlay(Screen2D s)
        {
            string T(int id) => Assets.StdText.Get("Item", id) ?? "";
            // The card is hidden while a dialog or menu covers the room.
            if (_tipItem < 0 || IsDialogOpen || Menus.IsOpen) return;
            var block = Assets.Texture("gli/tip.gli", "BLOC1");
            int x = RX + _tipX, y = 94;
            s.Draw(block, x, y);
            BitmapFont small = App.Ui.Kit.SmallBlack;
            small.Draw(s, x + 32, y + 14, T(1000 + _tipText));
            small.Draw(s, x + 32, y + 30, T(100));
            // A price text that does not parse as a whole number is shown as 0.
            long cost = long.TryParse(T(2000 + _tipText), out long parsed) ? parsed : 0L;
            small.Draw(s, x + 184, y + 30, UiKit.Money(cost), TextAlign.Right);
            small.DrawBlock(s, new RectInt(x + 32, y + 48, 156, 150),
                            T(3000 + _tipText), Color.white);
        }
    }

    /// <summary>
    /// The trader-club clerks (script file 16).
    /// </summary>
    [DialogScript(Talkers.DutyFree)]
    public sealed class DutyFreeDialog : DialogTree
    {
        /// <summary>
        /// The script is keyed by Par1 in Open; each On handler reacts to the speech id just shown.
        /// </summary>
        public DutyFreeDialog() : base("Duty")
        {
            Open(d =>
            {
                World w = d.World;
                Player pl = d.Player;
                switch (d.Par1)
                {
                    case 1:
                        if (w.Items.LaptopSoldTo == pl.Index)
                            d.Say(99);
                        else
                            d.Say(100, w.Players[Mathf.Clamp(w.Items.LaptopSoldTo, 0, 3)].Airline);
                        break;
                    case 3:
                        // Counts down the days to day 8. On day 5 it says 97 with the number 3;
                        // from day 7 on, the count is 1 or less and it says 98.
                        if (8 - w.Clock.Date > 1)
                        {
                            d.Say(97);
                            d.ShowNumbers(9990097, (long)(8 - w.Clock.Date));
                        }
                        else
                            d.Say(98);
                        break;
                    case 4: d.Say(1010); break;
                    case 800:
                        d.Say(pl.DutyTrust ? 802 : 800);
                        break;
                    case 801: d.Say(801); break;
                    case 2000:
                        d.PlayerSays(2000);
                        break;
                    case 2010: d.Say(2010); break;
                    case 2020:
                        // The repair is executed before the clerk speaks, whatever the command
                        // returns.
                        d.World.Execute(new LaptopRepairCommand(pl.Index));
                        d.Say(2020);
                        break;
                    case 3000: d.Say(3000); break;
                    default:
                        // Ids of 10000 and up are spoken directly. Every other unmatched
                        // parameter, including 2 from a plain click on the woman, opens with 1000.
                        if (d.Par1 >= 10000)
                            d.Say(d.Par1);
                        else
                            d.Say(1000);
                        break;
                }
            });

            // 1000 → 1001 → 1002 → 1003 or 1004 forms one chain; 1003 also leads on to 1004.
            On(1000, d => d.PlayerSays(1001));
            On(1001, d => d.Say(1002));
            On(1002, d => d.Say(d.World.Clock.Date <= 7
                                   || d.World.Items.LaptopSoldTo != -1
                                    ? 1003
                                    : 1004));
            On(1003, d => d.Say(1004));

            // The horseshoe trade happens after the clerk's speech.
            On(802, d =>
            {
                d.World.Execute(new ReceiveRewardCommand(d.Player.Index, ItemId.Horseshoe));
                d.End();
            });
            On(2000, d =>
            {
                d.World.Execute(new LaptopRepairCommand(d.Player.Index));
                d.Say(2001);
            });

            // Offers choices 3001 to 3003. 3001 buys the spiked chocolates, 3002 buys the plain
            // chocolates, and both handlers end the dialog whether or not the purchase succeeds.
            On(3000, d => d.Choices(3001, 3003, ChoiceArgs.Same));
            On(3001, d =>
            {
                if (d.World.Execute(new BuyDutyFreeCommand(d.Player.Index, ItemId.SpikedChocolates)).Ok)
                    d.Stage.App.Audio.Play("SOUND/pay.raw");
                d.End();
            });
            On(3002, d =>
            {
                if (d.World.Execute(new BuyDutyFreeCommand(d.Player.Index, ItemId.Chocolates)).Ok)
                    d.Stage.App.Audio.Play("SOUND/pay.raw");
                d.End();
            });
        }
    }
}
