/*
 * Runs a conversation with another airline, in person or by phone. Par1 holds the partner's player
 * index, clamped to 0–3. Par2 holds who speaks next, and Click flips it on every step, then either
 * offers the player a choice list or plays the partner's line. Changes to sympathy and cooperation
 * go through RivalTalkCommand in Effect, and the chocolate gift goes through
 * OfferChocolatesCommand. When the stage is a RivalCallScreen, it is told when the partner talks
 * and it supplies a one-shot pending-topic flag.
 */
using OpenAT.View.Boot;
using OpenAT.View.UI.Dialog;
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.Sim.Rivals;

namespace OpenAT.View.Rooms.Rivals
{
    /// <summary>Talking with another airline: greetings, business, chocolates and cooperation.</summary>
    [DialogScript(Talkers.Competitor)]
    public sealed class RivalDialog : IDialogScript
    {
        private const int MainFirst = 2000, MainLast = 2002;
        private const int GiftFirst = 2010, GiftLast = 2013;

        /// <summary>
        /// Chocolates are offered only in person (the Air medium), and only while the local player
        /// holds either kind of box.
        /// </summary>
        private static bool HasChocolates(DialogSession d) => d.Medium == DialogMedium.Air
            && d.World != null && (d.World.Local.HasItem(ItemId.Chocolates) || d.World.Local.HasItem(ItemId.SpikedChocolates));

        /// <summary>
        /// With no world, Partner is null, so Sympathy falls back to 0 and Cooperating to false.
        /// </summary>
        private static Player Partner(DialogSession d) => d.World?.Players[UnityEngine.Mathf.Clamp(d.Par1, 0, 3)];
        private static int Sympathy(DialogSession d) => Partner(d)?.Sympathy[d.World.LocalPlayer] ?? 0;
        private static bool Cooperating(DialogSession d) => Partner(d)?.Cooperates[d.World.LocalPlayer] ?? false;

        private static void Effect(DialogSession d, int sympathy, bool? cooperation = null)
        {
            var w = d.World; if (w == null) return;
            var r = w.Execute(new RivalTalkCommand(d.Par1, w.LocalPlayer, sympathy, cooperation));
            // A failed command is only logged, and the conversation carries on as if it had
            // worked.
            if (!r.Ok) UnityEngine.Debug.Log("OpenAT rival talk: " + r);
        }

        private static void PartnerSays(DialogSession d, int id, params object[] args)
        {
            d.Say(id, args);
            (d.Stage as RivalCallScreen)?.PartnerTalks(id);
        }

        public void Open(DialogSession d)
        {
            // A negative Par2 is reset to 0, so the flip in Click always moves between 0 and 1.
            if (d.Par2 < 0) d.Par2 = 0;
            // Par2: 0 partner speaks, 1 the player.
            int greet = d.Medium == DialogMedium.Phone ? 1001 : 1000;
            string partner = Partner(d)?.Airline ?? "";
            if (d.Par2 == 0) PartnerSays(d, greet, partner); else d.PlayerSays(greet, d.World?.Local.Airline ?? "");
        }

        /// <summary>
        /// With chocolates the list runs from 2010, or from 2011, to 2013, and without them from
        /// 2000, or from 2001, to 2002; a direct list includes the first entry, so no chocolates
        /// and direct set to false give 2001–2002.
        /// </summary>
        private static void MainList(DialogSession d, bool direct) =>
            d.Choices(HasChocolates(d) ? (direct ? GiftFirst : GiftFirst + 1) : (direct ? MainFirst : MainFirst + 1), HasChocolates(d) ? GiftLast : MainLast);

        // The partner's own topic: a pending one, else a coin toss.
        private static void PartnerTopic(DialogSession d)
        {
            var r = d.Stage as RivalCallScreen;
            bool topicPending = r != null && r.TopicPending;
            if (r != null) r.TopicPending = false;
            // The pending flag is cleared once it is read; a pending topic forces the cooperation
            // topic 2001, and otherwise 2001 and 2000 are equally likely.
            PartnerSays(d, topicPending || UnityEngine.Random.value < 0.5f ? 2001 : 2000);
        }

        public void Click(DialogSession d, int id)
        {
            // The flip happens before the switch, so me tells whether the player speaks the line
            // that answers the clicked id.
            d.Par2 ^= 1; bool me = d.Par2 == 1;            // next line's speaker
            var w = d.World; var partner = Partner(d);
            if (w == null || partner == null) { d.End(); return; }
            int sympathy = Sympathy(d); bool cooperating = Cooperating(d);

            switch (id)
            {
                case 1000:
                    if (me) d.PlayerSays(1200, w.Local.Airline); else PartnerSays(d, 1200, partner.Airline);
                    return;

                case 1200:
                    if (me) d.Choices(1600, 1602);
                    else PartnerSays(d, sympathy < -400 ? 1602 : sympathy < -100 ? 1601 : 1600);
                    return;

                case 2200: case 2201: case 2202:
                    // After a gift reply the turn flips back, so the partner who got the
                    // chocolates picks the next topic.
                    d.Par2 ^= 1; me = d.Par2 == 1;
                    if (me) MainList(d, false); else PartnerTopic(d);
                    return;

                case 1001: case 1600: case 2500: case 2501: case 2502: case 2503:
                    // Only the reply 1600 opens the main list with its first entry included.
                    if (me) MainList(d, id == 1600); else PartnerTopic(d);
                    return;

                case 2000: case 2010: case 2020: case 2030:
                    if (me) d.Choices(2500, 2503);         // how's business
                    else { long m = partner.MoneyPast[^1];
                        // The partner's last recorded money picks the reply: above 10,000,000
                        // gives 2500, above 1,000,000 or on day 0 gives 2501, zero or more gives
                        // 2502, and below zero gives 2503; for example, 5,000,000 gives 2501.
                        PartnerSays(d, m > 10_000_000 ? 2500 : m > 1_000_000 || w.Clock.Date == 0 ? 2501 : m >= 0 ? 2502 : 2503); }
                    return;

                case 2001: case 2011: case 2021: case 2031:
                    if (me) { if (cooperating) d.Choices(20210, 20213); else d.Choices(20200, 20201); }
                    else PartnerSays(d, cooperating && sympathy < -20 ? 20211 : 20200);
                    return;

                case 2012:                                 // the chocolates
                    // The check for only spiked chocolates is made before the gift is offered, so
                    // it describes what was handed over; if the offer fails, the turn flips back
                    // and the player gets the main list again.
                    bool cashed = !w.Local.HasItem(ItemId.Chocolates) && w.Local.HasItem(ItemId.SpikedChocolates);
                    var gift = w.Execute(new OpenAT.Sim.Items.OfferChocolatesCommand(w.LocalPlayer, d.Par1));
                    if (!gift.Ok) { d.Par2 ^= 1; MainList(d, direct: false); return; }
                    PartnerSays(d, cashed ? 2202 : sympathy > 0 ? 2200 : 2201);
                    return;

                case 20200:
                    if (me) d.Choices(20400, 20401); else PartnerSays(d, sympathy > 0 ? 20400 : 20401);
                    return;
                // Accepting cooperation raises sympathy by 30 and turns cooperation on.
                case 20400: Effect(d, +30, true); if (me) MainList(d, false); else PartnerSays(d, 2003); return;
                case 20401:
                    // Turning down cooperation costs more sympathy when the player says it than
                    // when the partner does.
                    Effect(d, me ? -10 : -30);
                    if (me) MainList(d, false); else PartnerSays(d, 20402);
                    return;

                case 20210:
                    // Ending cooperation with 20210 costs 200 sympathy, 20211 ends it at no cost,
                    // and 20212 adds 10 sympathy without touching cooperation.
                    Effect(d, -200, false); if (me) d.PlayerSays(20402); else PartnerSays(d, 20402); return;
                case 20211:
                    Effect(d, 0, false); if (me) d.PlayerSays(20402); else PartnerSays(d, 20402); return;
                case 20212:
                    Effect(d, +10); if (me) d.PlayerSays(20403); else PartnerSays(d, 20403); return;
                case 20201: case 20213: case 20403:
                    // When it is the partner's turn, the turn is flipped back so the player picks
                    // the next topic.
                    if (!me) d.Par2 ^= 1; MainList(d, false); return;

                case 1601:
                    // The player hanging up costs 10 sympathy, and it ends cooperation only if that
                    // drops sympathy below -100; the partner says it only below -100 and ends
                    // cooperation at no cost.
                    if (!me) Effect(d, -10, sympathy - 10 < -100 ? false : null); else Effect(d, 0, false);
                    d.End(); return;
                case 1602:
                    Effect(d, me ? 0 : -100, false); d.End(); return;

                // Any id without its own case ends the conversation.
                default: d.End(); return;
            }
        }
    }
}
