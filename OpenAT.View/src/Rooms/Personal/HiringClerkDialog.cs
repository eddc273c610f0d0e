using OpenAT.Sim;
using OpenAT.Sim.Staff;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.Rooms.Personal
{
    /// <summary>
    /// The Personal room's hiring clerk (<c>Jobs</c>). On the phone the clerk
    /// reports how many jobless applicants there are; in person three choices
    /// open the hiring menu for the matching staff type. Schd 20 answers by
    /// the player's trust, and 301 grants reward 8 before ending.
    /// </summary>
    [DialogScript(0, 2, 4, 6)]
    public sealed class HiringClerkDialog : DialogTree
    {
        /// <summary>The staff types behind the three choices. Types below 10
        /// count the advisors, the others the workers of that type; jobless
        /// are those with the public agency (employer 101).</summary>
        private static readonly int[] MenuTypes = { 1, 10, 11 };

        private static int Jobless(World w, int type)
        {
            int n = 0;
            // Counts workers held by the public agency (employer 101). Types below 10 count any
            // advisor, the others the exact worker type.
            foreach (Worker k in w.Workers.Workers)
                if (k.Employer == WorkerType.Jobless
                    && (type < 10 ? k.IsAdvisor : k.Type == type))
                    n++;
            return n;
        }

        public HiringClerkDialog()
            : base("Jobs")
        {
            Open(d =>
            {
                World w = d.World;
                // Par1 decides the entry in order: 20 answers by trust, 300 speaks once, 10000 and
                // up ends at once. Only then is the medium checked.
                if (d.Par1 == 20)
                {
                    d.Say(d.Player.SeligTrust ? 301 : 302);
                    return;
                }
                if (d.Par1 == 300)
                {
                    d.Say(300);
                    return;
                }
                if (d.Par1 >= 10000)
                {
                    d.End();
                    return;
                }
                if (d.Medium == DialogMedium.Phone)
                {
                    d.Say(101);
                    // The three counts follow the order of MenuTypes.
                    d.ShowNumbers(9990101, Jobless(w, 1), Jobless(w, 10),
                        Jobless(w, 11));
                    return;
                }
                // In person, the player opens with line 99 only on the first talk; later visits go
                // straight to 102.
                if (!d.TalkedToA)
                {
                    d.TalkedToA = true;
                    d.PlayerSays(99);
                    return;
                }
                d.Say(102);
            });
            On(99, d => d.Say(100));
            On(new[] { 100, 102, 250 }, d => d.Choices(200, 203));
            // Choices 200..202 index MenuTypes through id - 200.
            On(200, 202, (d, id) => d.OpenMenu(new PersonalMenu(
                MenuTypes[id - 200], hire: true), -1, new UnityEngine.Vector2Int(291, 279)));
            On(300, d => d.End());
            On(301, d =>
            {
                d.World.Execute(new OpenAT.Sim.Items.ReceiveRewardCommand(
                    d.Player.Index, OpenAT.Sim.Items.ItemId.Pills));
                d.End();
            });
        }
    }
}
