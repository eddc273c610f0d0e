/*
 * Defines the dealer's conversation as handlers keyed by text ids; each one says a line, offers a
 * range of choices, or changes the world and then says a result. The flow follows these ids:
 * choice 201 says 300, whose handler offers kind choices 400..403, and so on. Session fields carry
 * state between steps. Par1 selects the opening, Par2 keeps the chosen kind for the barrel form,
 * and Par3 keeps the chosen tank size until the purchase.
 */
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Staff;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;
using static OpenAT.View.UI.UiKit;

namespace OpenAT.View.Rooms.ArabAir
{
    /// <summary>arabw.cnut – the kerosene dealer’s dialogue: the prices, the choice of kind, buying barrels and tanks.</summary>
    [DialogScript(Talkers.Arab)]
    public sealed class ArabDialog : DialogTree
    {
        private static readonly int[] TankSize = { 10000, 30000, 50000, 100000 };
        /// <summary>
        /// The five quantities offered per tank size: choice 691 buys 1 and choice 695 buys 10.
        /// </summary>
        private static readonly int[] Multipliers = { 1, 2, 3, 5, 10 };

        /// <summary>The current price per barrel of each kind.</summary>
        private static object[] Prices(DialogSession d)
        {
            // All three prices come from the same market value, so they rise and fall together.
            int market = d.World.Kerosene;
            return new object[]
            {
                (long)Player.PricePerBarrel(market, KeroseneKind.Petrol),
                (long)Player.PricePerBarrel(market, KeroseneKind.Jetfuel),
                (long)Player.PricePerBarrel(market, KeroseneKind.Diesel),
            };
        }

        public ArabDialog()
            : base("Arab")
        {
            // arabw.cnut start(): par1 picks the opening – a given text (10000 and up), the radio line,
            // a menu's return line, or the telephone or normal greeting
            Open(d =>
            {
                if (d.Par1 >= 10000)
                {
                    d.Say(d.Par1);
                }
                else if (d.Par1 == 1)
                {
                    d.Say(1010);
                }
                else if (d.Par1 == 700 || d.Par1 == 6000 || d.Par1 == 650)
                {
                    d.Say(d.Par1);
                }
                else if (d.Medium == DialogMedium.Phone)
                {
                    d.Say(101);
                }
                else
                {
                    d.Say(d.TalkedToA ? 102 : 100);
                }
                // Set after every kind of opening, so a later face-to-face visit greets with 102
                // instead of 100.
                d.TalkedToA = true;
            });
            On(new[] { 100, 101, 102, 650 }, d => d.Choices(200, 203));
            On(new[] { 250, 301, 403, 700, 904 }, d => d.Choices(201, 203));
            On(200, d => d.Say(250));
            On(201, d =>
            {
                bool phone = d.Medium == DialogMedium.Phone;
                d.Say(phone ? 301 : 300);
                // Phone and counter use different number layouts for the same three prices.
                d.ShowNumbers(phone ? 9990301 : 9990300, Prices(d));
            });
            On(300, d => d.Choices(400, 403, ChoiceArgs.OnePerOption, Prices(d)));
            On(400, 402, (d, id) =>
            {
                // Maps choices 400..402 to kind 0..2. Choice 403 is not handled here, because it
                // leads back to the choices 201..203.
                d.Par2 = id - 400;
                Player me = d.Player;
                d.World.Execute(new ChooseKeroseneCommand(me.Index, (KeroseneKind)Mathf.Clamp(d.Par2, 0, 2)));
                // an advisor comments on the choice
                if (me.HasAdvisor(AdvisorType.Kerosene))
                {
                    // Each kind has its own advisor text, 3020 plus the kind index.
                    string line = d.Assets.StdText.Get("Advi", 3020 + d.Par2);
                    if (line != null)
                        d.Stage.App.Advisors.Queue(AdvisorKind.Kerosene, line, AdvisorUrgency.Comment);
                }
                d.Say(500);
            });
            On(new[] { 500, 620 }, d =>
            {
                // By phone there is no form to fill in, so the caller goes back to the choices.
                if (d.Medium == DialogMedium.Phone)
                {
                    d.Choices(201, 203);
                    return;
                }
                // 650 is passed as the return line; the form itself sets ReEntry to 650 on cancel,
                // or to -1 after buying, when it restarts the dialogue with 700 or 6000.
                d.OpenMenu(new BuyKeroseneMenu((KeroseneKind)Mathf.Clamp(d.Par2, 0, 2)), 650, new Vector2Int(320, 220), 0.1f);
            });
            On(604, d => d.Say(620));
            On(202, d => d.Say(800));
            On(1010, d => d.Say(1020));
            On(800, d => d.Choices(900, 904));
            On(900, 903, (d, id) =>
            {
                d.Par3 = id - 900;
                d.Say(680);
            });
            On(680, d =>
            {
                // The base price comes from the size picked by 900..903. With a base of 1000 the
                // offers read 1000, 2000, 3000, 5000 and 10000; slot 0 stays empty because option
                // 690 shows no price.
                long baseSum = Player.TankPricePerUnit[d.Par3];
                var vars = new object[6];
                vars[0] = "";
                for (int i = 0; i < 5; i++)
                    vars[i + 1] = Thousands(baseSum * Multipliers[i]);
                d.Choices(690, 695, ChoiceArgs.OnePerOption, vars);
            });
            On(690, d => d.Say(650));
            On(691, 695, (d, id) =>
            {
                int mult = Multipliers[id - 691];
                // A failed purchase says 6000, the same line the barrel form uses when cash runs
                // short.
                var bought = d.World.Execute(new BuyTankCommand(d.Player.Index, d.Par3, mult));
                d.Say(bought.Ok ? 700 : 6000);
            });
        }

    }
}
