using OpenAT.Sim;
using OpenAT.Sim.Staff;
using OpenAT.View.UI.Dialog;

namespace OpenAT.View.Rooms.Personal
{
    /// <summary>
    /// The personnel agency: the "Jobs" dialog script.
    ///  • 1000..1010 — the day's greeting;
    ///  • 10000 and above — the booth closes;
    ///  • a striking player gets the 950 strike talk at once;
    ///  • talking by phone → 501; a repeated visit → 503;
    ///  • the choices raise or lower all salaries or open the folder of a
    ///    worker type.
    /// </summary>
    [DialogScript(1, 3, 5, 7)]
    public sealed class StaffClerkDialog : DialogTree
    {
        // Menus for the choices 602..604, in script order.
        static readonly int[] MenuTypes = { 1, 10, 11 };

        /// <summary>
        /// Ids 1000..1010 are the day's greetings and 10000 and above close the booth; every other
        /// id runs the normal opening, in which the strike talk comes before the phone and
        /// repeat-visit answers.
        /// </summary>
        public StaffClerkDialog() : base("Jobs")
        {
            Open(d =>
            {
                Player p = d.Player;
                // The greeting and closing checks come before the strike check, so on these ids a
                // striking player gets no strike talk.
                if (d.Par1 >= 1000 && d.Par1 <= 1010)   // the day's remark at the booth (greetings)
                {
                    d.Say(d.Par1);
                    return;
                }
                if (d.Par1 >= 10000)
                {
                    d.End();                            // the "out of office" remark: close the booth
                    return;
                }
                // on a strike the clerk starts the strike talk at once
                if (p.StrikeHours > 0 && p.StrikeEndCountdown == 0)
                {
                    d.Say(950);
                    return;
                }
                // by phone: "listings are sent — check your notepad"
                if (d.Medium == DialogMedium.Phone)
                {
                    d.Say(501);
                    return;
                }
                // The flag is checked before it is set below, so only the first office visit
                // reaches 499 and later ones get 503.
                if (d.TalkedToB)
                {
                    d.Say(503);
                    return;
                }
                d.TalkedToB = true;
                d.PlayerSays(499);
            });
            // "And what do you have to offer?" → "Just a minute..."
            On(499, d => d.Say(500));
            // the main choices
            On(new[] { 500, 501, 502, 503, 820, 962 }, d => d.Choices(600, 605, ChoiceArgs.Same));
            // raise every salary
            On(600, d =>
            {
                d.World.Execute(new ChangeAllSalariesCommand(d.Player.Index, raise: true));
                d.Say(700);
            });
            On(700, d => d.Say(820));
            On(601, d => d.Say(800));
            On(800, d => d.Choices(810, 811, ChoiceArgs.Same));
            // lower every salary
            On(810, d =>
            {
                d.World.Execute(new ChangeAllSalariesCommand(d.Player.Index, raise: false));
                d.Say(820);
            });
            On(811, d => d.Say(820));
            // The folders of one worker type: a remark on the phone, the
            // folder menu in the office
            On(602, 604, (d, id) =>
            {
                if (d.Medium == DialogMedium.Phone)
                {
                    d.Say(900);                         // "listings are printed shortly"
                    return;
                }
                // Valid only for ids 602..604, which map to MenuTypes indices 0..2; for example
                // 603 opens the folder of type 10.
                d.OpenMenu(new PersonalMenu(MenuTypes[id - 602], hire: false), zoomFrom: new UnityEngine.Vector2Int(405, 261));
            });
            // The strike talk: the choices 960..962
            On(950, d => d.Choices(960, 962, ChoiceArgs.Same));
            // The strike answers 960 and 961 differ only in the StrikeEndOption they pass; both go
            // on through 970/971 to 502, which brings back the main choices.
            On(960, d =>
            {
                d.World.Execute(new EndStrikeCommand(d.Player.Index, StrikeEndOption.StartNow));
                d.Say(970);
            });
            On(961, d =>
            {
                d.World.Execute(new EndStrikeCommand(d.Player.Index, StrikeEndOption.Finish));
                d.Say(971);
            });
            On(new[] { 970, 971 }, d => d.Say(502));
        }
    }
}
