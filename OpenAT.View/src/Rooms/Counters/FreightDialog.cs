/*
 * Registers the freight talker's dialog tree, which opens by saying Par1, or 1000 when Par1 is
 * below 1000.
 */
using OpenAT.View.UI.Dialog;
using OpenAT.View.Rooms.Framework;

namespace OpenAT.View.Rooms.Counters
{
    [DialogScript(Talkers.Fracht)]
    public sealed class FreightDialog : DialogTree
    {
        public FreightDialog() : base("Frac") => Open(d => d.Say(d.Par1 >= 1000 ? d.Par1 : 1000));
    }
}
