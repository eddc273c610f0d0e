using System;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The plane designer's dialog (dialog 26): order planes built to one of the player's own designs.
    /// </summary>
    [DialogScript(Talkers.Designer)]
    public sealed class DesignerDialog : DialogTree
    {
        /// <summary>The quantities the player can order. Ids 6011..6015 are the choices; 6020 answers
        /// instead when they can't afford a single plane.</summary>
        private static readonly int[] Quantities = PurchaseQuantities.Allowed;

        public DesignerDialog() : base("Desi")
        {
            Open(d =>
            {
                // Par1 selects the entry point: 10000 and above is spoken directly, 6000 is the
                // order step reached from the design menu, anything else is the greeting.
                if (d.Par1 >= 10000)
                    d.Say(d.Par1);
                else if (d.Par1 == 6000)
                    Offer(d);
                else
                    d.Say(1000); // 1000 — the designer greets them
            });

            On(1000, d => d.Choices(2000, 2002));
            On(3040, d => d.Choices(2001, 2002));

            On(2000, d => d.Say(3000));
            On(3000, d => d.PlayerSays(3010));
            On(3010, d => d.Say(3020));
            On(3020, d => d.PlayerSays(3030));
            On(3030, d => d.Say(3040));

            On(2001, d => d.Say(4000));
            On(4000, d => d.Say(DesignFiles.Library(d.Stage.App).Buildable().Count == 0 ? 4002 : 4001)); // 4001 — pick one of yours

            // The list of buildable designs; picking one restarts this dialog at the order step.
            On(4001, d =>
            {
                var menu = new BuyXPlaneMenu(d.Stage.App);
                menu.Picked = (n, _) => d.Stage.App.Rooms.Current
                    ?.StartDialog(Talkers.Designer, DialogMedium.Air, 6000, n);
                d.OpenMenu(menu);
            });
            On(2002, d => d.Say(5000)); // 5000 — maybe next time

            // 6011..6015: chose how many to build.
            On(6011, 6015, (d, id) =>
            {
                var design = Picked(d);
                // The option id maps straight onto the quantity table: 6011 is the first entry,
                // 6015 the fifth, so the table needs at least five entries.
                int n = Quantities[id - 6011];
                // A missing design or a refused purchase both answer with 6020; the command is the
                // final check on the balance, not the affordability count shown earlier.
                if (design == null || !d.World.Execute(new BuyDesignedPlaneCommand(d.Player.Index, design, n)).Ok)
                    d.Say(6020); // a balance that moved since the card
                else
                    d.Say(6030);
            });
        }

        /// <summary>The design they picked from the buildable list, or null.</summary>
        private static PlaneDesign Picked(DialogSession d)
        {
            var list = DesignFiles.Library(d.Stage.App).Buildable();
            // Par2 carries the index the menu passed when it restarted the dialog; an index
            // outside the current buildable list yields null rather than throwing.
            return d.Par2 >= 0 && d.Par2 < list.Count ? list[d.Par2].Item2 : null;
        }

        /// <summary>The quantity choices for the picked design (as many as its cost lets them afford).</summary>
        private static void Offer(DialogSession d)
        {
            var design = Picked(d);
            if (design == null) { d.End(); return; }

            var catalog = d.World.DesignCatalog;
            long unit = design.Stats(catalog).Cost;
            if (!d.Player.CanAfford(unit)) { d.Say(6020); return; }

            // Counts the leading quantities the player can afford and stops at the first one they
            // can't, so only a prefix of the options is offered.
            int affordable = 0;
            foreach (int n in Quantities)
                if (d.Player.CanAfford(unit * n)) affordable++;
                else break;

            // One price argument per option, after a leading empty one.
            var labels = new System.Collections.Generic.List<object> { "" };
            foreach (int n in Quantities) labels.Add(UiKit.Thousands(unit * n));
            // Ids run from 6010 to 6010 plus the affordable count; with a unit cost of 2,000 and a
            // balance of 5,000 against quantities 1, 2, 5…, only the first two are affordable,
            // giving 6010..6012.
            d.Choices(6010, 6010 + affordable, ChoiceArgs.OnePerOption, labels.ToArray());
        }
    }
}
