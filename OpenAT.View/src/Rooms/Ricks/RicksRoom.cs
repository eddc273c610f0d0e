/*
 * Sets up Rick's bar room and the two dialog scripts for the people in it. The room builds four
 * animated sprite sets when created, adds background sounds on entry, updates and draws them each
 * frame, and disposes them on leave. Clicks on the counter or on the drinker start the matching
 * dialog. RickDialog greets the player according to flags kept in the player's extensions, then
 * runs an ordered chain of checks in which the first hit speaks a tip. DrinkerDialog can end a
 * strike, or hurry its end, through world commands, and otherwise says a random line.
 */
using System.Linq;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using Object = UnityEngine.Object;
using OpenAT.View.Render;
using OpenAT.Sim;
using OpenAT.Sim.Data;
using OpenAT.Sim.Items;
using OpenAT.Sim.Staff;

namespace OpenAT.View.Rooms.Ricks
{
    /// <summary>Rick's bar: Rick behind the counter and the drinker.</summary>
    [Room(RoomIds.Ricks), ScreenName("ricks")]
    public sealed class RicksRoom : RoomScreen
    {
        /// <summary>
        /// The partner ids are internal so the dialog attributes below can name them, while the
        /// click ids stay private to the room's hotspots.
        /// </summary>
        internal const int PartnerRick = 22, PartnerDrinker = 23;
        private const int ClickRick = 10, ClickDrinker = 11;

        private SmackerPerson _rick, _neon, _mouth, _eyes;

        protected override string Library => "room/rick.gli";
        protected override string Background => "RICK";
        protected override int DefaultDialogPartner => PartnerRick;

        protected override void OnCreate()
        {
            const int rickX = 157, rickY = 130;
            _rick = new SmackerPerson(Assets, App.Audio);
            // All of Rick's clips share one position, with clips 0–1 in the idle mood, 2–4 talking
            // and 5–6 listening.
            _rick.Clip(0, "Bar_Wait.smk", rickX, rickY, Mood.Idle, "A9:0 A1:1 E1:2", 1, 1, 0, 0, true, null);
            _rick.Clip(1, "Bar_Aug.smk", rickX, rickY, Mood.Idle, "A9:0 A1:1 E1:2", 1, 1, 0, 0, false, null);
            _rick.Clip(2, "Bar_Rede.smk", rickX, rickY, Mood.Talking, "A9:2 A2:3 A2:4 E1:5 E1:0", 1, 1, 0, 0, true, null);
            _rick.Clip(3, "Bar_Fing.smk", rickX, rickY, Mood.Talking, "A9:2 A2:4 E1:5 E1:0", 1, 1, 0, 0, true, null);
            _rick.Clip(4, "Bar_Arm.smk", rickX, rickY, Mood.Talking, "A9:2 A2:3 E1:5 E1:0", 1, 1, 0, 0, true, null);
            _rick.Clip(5, "Bar_Wait.smk", rickX, rickY, Mood.Listening, "A9:5 A2:6 E1:0 E1:2", 1, 1, 0, 0, true, null);
            _rick.Clip(6, "Bar_Aug.smk", rickX, rickY, Mood.Listening, "A9:5 A2:6 E1:0 E1:2", 1, 1, 0, 0, false, null);

            _neon = new SmackerPerson(Assets, App.Audio);
            _neon.Clip(0, "Neon.smk", 514, 0, Mood.Idle, "A9:0", 99, 99, 0, 0, true, null);

            _eyes = new SmackerPerson(Assets, App.Audio);
            _eyes.Clip(0, "AugW.smk", 479, 199, Mood.Idle, "A9:0 A9:1", 1, 1, ClickRick, 90, true, null);
            _eyes.Clip(1, "Aug.smk", 479, 199, Mood.Idle, "A9:0 A9:1", 1, 1, 0, 0, true, null);

            const int mouthX = 483, mouthY = 230;
            _mouth = new SmackerPerson(Assets, App.Audio);
            _mouth.Clip(0, "Mund_W.smk", mouthX, mouthY, Mood.Idle, "A9:0 E1:5 E1:6", 1, 1, ClickRick, 90, true, null);
            _mouth.Clip(1, "Mund.smk", mouthX, mouthY, Mood.Idle, "A9:2 E1:5 E1:6", 1, 1, 0, 0, true, null);
            _mouth.Clip(2, "MundA.smk", mouthX, mouthY, Mood.Idle, "A9:3", 1, 1, 0, 30, true, null);
            _mouth.Clip(3, "MundAW.smk", mouthX, mouthY, Mood.Idle, "A9:4", 1, 1, 0, 0, true, null);
            _mouth.Clip(4, "MundZ.smk", mouthX, mouthY, Mood.Idle, "A9:0", 1, 1, ClickRick, 90, true, null);
            _mouth.Clip(5, "Mund.smk", mouthX, mouthY, Mood.Talking, "A9:5 E1:6 E1:0", 1, 1, 0, 0, true, null);
            _mouth.Clip(6, "Mund_W.smk", mouthX, mouthY, Mood.Listening, "A9:6 E1:5 E1:0", 1, 1, ClickRick, 90, true, null);
        }

        protected override void OnRoomEnter()
        {
            SetBackgroundFx(0, "Kaffee.raw", 40000);
            // The two background effects use separate channels, 0 and 2, and the toilet sound
            // plays at 40% volume.
            SetBackgroundFx(2, "toilet.raw", 120000, volumePct: 40);
        }

        protected override void OnLeaveRoom()
        {
            // All four sprite sets are disposed together, so none of them may be used once the
            // room is left.
            _rick.Dispose(); _neon.Dispose(); _mouth.Dispose(); _eyes.Dispose();
        }

        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium)
            => talker == PartnerDrinker ? _mouth : talker == PartnerRick ? _rick : null;

        public override void Animate(float dt)
        {
            _neon.Update(dt); _rick.Update(dt); _mouth.Update(dt); _eyes.Update(dt);
        }

        protected override void Hotspots(InputState input)
        {
            // The drinker and Rick each have a click region, and the two exits are a strip along
            // the left edge and an area at the top right.
            Hot(466, 141, 639, 439, ClickDrinker);
            Hot(159, 131, 302, 346, ClickRick);
            Exit(570, 0, CanvasWidth, 225);
            Exit(0, 0, 70, 439);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickRick) StartDialog(PartnerRick);
            else if (id == ClickDrinker) StartDialog(PartnerDrinker);
        }

        protected override void DrawRoom(Screen2D s)
        {
            // The sprites are drawn in this order, so the eyes are drawn over the mouth and the
            // mouth over Rick and the neon sign.
            _neon.Draw(s, RX); _rick.Draw(s, RX); _mouth.Draw(s, RX); _eyes.Draw(s, RX);
        }
    }

    /// <summary>Rick behind his counter: a greeting, and a tip for the day.</summary>
    [DialogScript(RicksRoom.PartnerRick)]
    public sealed class RickDialog : DialogTree
    {
        /// <summary>
        /// Met is used only as a presence flag, and Today stores the date of the last visit so the
        /// greeting can tell a repeat visit on the same day.
        /// </summary>
        private const string Met = "openat.rickMet", Today = "openat.rickDay";

        /// <summary>
        /// The order matters, because the advisor at index i is announced with text 2107 + i, from
        /// Finance at 2107 to Personnel at 2113.
        /// </summary>
        private static readonly AdvisorType[] AdvisorOrder = { AdvisorType.Finance, AdvisorType.Order, AdvisorType.PlaneAnalyst, AdvisorType.Kerosene, AdvisorType.Informer, AdvisorType.Route, AdvisorType.Personnel };

        public RickDialog() : base("Rick")
        {
            Open(d =>
            {
                var p = d.Player;
                // A Par1 of 10000 or more skips the greeting and speaks that text id directly.
                if (d.Par1 >= 10000) { d.Say(d.Par1); return; }
                bool met = p.Extensions.ContainsKey(Met), today = p.Extensions.TryGetValue(Today, out var v) && v is int day && day == d.World.Clock.Date;
                if (met && today) d.Say(3000); else if (met) d.PlayerSays(2000); else d.Say(1000);
                p.Extensions[Met] = true; p.Extensions[Today] = d.World.Clock.Date;
            });
            On(1000, d => d.PlayerSays(1100));
            On(1100, d => d.Say(1200, d.Player.Airline));
            On(1200, d => d.PlayerSays(1300));
            On(1300, d => d.Say(1400));
            On(1400, d => d.Say(1401));
            On(2000, Tip);
        }

        /// <summary>
        /// This gives a 20% chance on each call, so a later tip is reached only when every earlier
        /// roll fails or its condition does not hold.
        /// </summary>
        private static bool OneIn5() => UnityEngine.Random.Range(0, 5) == 0;

        private static bool Applied(World w, AdvisorType t)
        {
            // An advisor type counts as available when any worker of that type has the jobless
            // employer value.
            foreach (var a in w.Workers.Workers) if (a.Type == (int)t && a.Employer == WorkerType.Jobless) return true;
            return false;
        }

        /// <summary>
        /// Debut returns the plane type with the lowest Index that debuts on the given day, for the
        /// current difficulty or for any difficulty when it is -1, and returns null when none
        /// matches.
        /// </summary>
        private static PlaneType Debut(World w, int day)
        {
            PlaneType found = null;
            foreach (var t in w.Data.PlaneTypes.All)
                if ((t.FirstMission == w.Difficulty || w.Difficulty == -1) && t.FirstDay == day
                    && (found == null || t.Index < found.Index)) found = t;
            return found;
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that holds speaks and returns; the
        /// starter openers and both debut checks are certain, while every other check also needs
        /// its 1-in-5 roll.
        /// </summary>
        private static void Tip(DialogSession d)
        {
            var w = d.World; var p = d.Player; int day = w.Clock.Date;
            // fixed openers for the starter saves
            if (day == 1 && w.Difficulty == 5) { d.Say(2100); return; }
            if (day == 1 && w.Difficulty == 3) { d.Say(2101); return; }
            var debut = Debut(w, day);
            // The tip is built from text 2102 with the plane's name and maker filled in and spoken
            // under id 9999, and a missing text becomes empty.
            if (debut != null) { d.SayText(9999, DialogText.Get(d.Assets, "Rick", 2102, debut.Name, debut.Manufacturer) ?? ""); return; }
            if (day > 3 && w.MoneyInBankBin && OneIn5()) { d.Say(2104); return; }
            if (day > 15 && p.MechTrust == 0 && OneIn5()) { d.Say(2106); return; }
            // an advisor we lack who is looking for work
            for (int i = 0; i < AdvisorOrder.Length; i++)
                if (!p.HasAdvisor(AdvisorOrder[i]) && Applied(w, AdvisorOrder[i]) && OneIn5()) { d.Say(2107 + i); return; }
            debut = Debut(w, day + 3);
            if (debut != null) { d.SayText(9999, DialogText.Get(d.Assets, "Rick", 2103, debut.Name, debut.Manufacturer) ?? ""); return; }
            var rival = w.Rules.Has<IRivalSympathy>() ? w.Rules.Get<IRivalSympathy>() : null;
            bool alreadyReject = false;
            // This needs the rival sympathy rule to be present, and it checks every player slot
            // other than the player's own: it holds when any player still in the game has positive
            // sympathy toward the player but is not cooperating with them.
            for (int i = 0; i < 4 && rival != null; i++)
                if (i != p.Index && !w.Players[i].IsOut && rival.Get(w, i, p.Index) > 0 && !w.Players[i].Cooperates[p.Index]) alreadyReject = true;
            if (alreadyReject && OneIn5()) { d.Say(2114); return; }
            // The planes are looped over a copied list, and each plane gets three rolled checks
            // before the next one is tried; for example, a target condition of 90 with a worst of
            // 60 is a gap of 30, which passes the first check.
            foreach (var y in p.Planes.ToList())
            {
                if (y.TargetCondition - y.WorstCondition > 20 && OneIn5()) { d.Say(2115); return; }
                if (y.TargetCondition < 60 && OneIn5()) { d.Say(2116); return; }
                if (y.Condition <= y.WorstCondition + 2 && y.WorstCondition <= 80 && OneIn5()) { d.Say(2121); return; }
            }
            // This tip needs the player to hold less than half of their own issued shares.
            if (p.SharesOwned[p.Index] < p.SharesIssued / 2 && OneIn5()) { d.Say(2117); return; }
            if (p.IssuableShares >= 10_000 && OneIn5()) { d.Say(2118); return; }
            if (p.Dividend < 5 && OneIn5()) { d.Say(2119); return; }
            if (p.Money > 30_000_000 && OneIn5()) { d.Say(2120); return; }
            d.Say(2199);                                                       // nothing to say today
        }
    }

    /// <summary>The backroom's drinker: buy his silence.</summary>
    [DialogScript(RicksRoom.PartnerDrinker)]
    public sealed class DrinkerDialog : DialogTree
    {
        /// <summary>
        /// This is the strike-end type in which the end waits for a call.
        /// </summary>
        private const int StrikeEndWaitForCall = 3;

        public DrinkerDialog() : base("Rick")
        {
            Open(d =>
            {
                var p = d.Player;
                // A Par1 of 800, or of 10000 and above, speaks that id directly.
                if (d.Par1 == 800 || d.Par1 >= 10000) { d.Say(d.Par1); return; }
                if (p.TrinkerTrust && p.StrikeRunning)
                {
                    if (p.StrikeEndType == StrikeEndWaitForCall && p.StrikeEndCountdown > 0) { d.Say(6001); return; }
                    if (d.World.Execute(new DrinkerEndsStrikeCommand(p.Index)).Ok) { d.Say(6000); return; }
                }
                d.Say(5000 + UnityEngine.Random.Range(0, 9));
            });
            On(6000, d => { d.World.Execute(new DrinkerHurriesStrikeEndCommand(d.Player.Index)); d.End(); });
        }
    }
}
