/*
 * Runs the kiosk seller's conversation: the opening line depends on how the dialog was started,
 * and the trusted reply hands over the stink bomb.
 */
using OpenAT.Sim.Items;
using OpenAT.View.Rooms;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.Rooms.Kiosk
{
    /// <summary>
    /// حوار بائع الكيوسك.
    /// </summary>
    [DialogScript(new[] { Talkers.Kiosk })]
    public sealed class KioskDialog : DialogTree
    {
        public KioskDialog() : base("Kios")
        {
Open(d =>
            {
                // Par1 1000 comes from clicking the stink bomb. A trusted player gets 1021, whose
                // handler gives the item; otherwise 1020. Values from 10000 up are spoken as
                // given.
                if (d.Par1 == 1000)
                    d.Say(d.Player.KioskTrust ? 1021 : 1020);
                else if (d.Par1 == 1010)
                    d.Say(1010);
                else if (d.Par1 >= 10000)
                    d.Say(d.Par1);
                else
                    d.Say(1000);
            });

            // ---------------- تسليم البند ----------------
            On(1021, d =>
            {
                d.World.Execute(new ReceiveRewardCommand(d.Player.Index, ItemId.StinkBomb));
                d.End();
            });
        }
    }
}
