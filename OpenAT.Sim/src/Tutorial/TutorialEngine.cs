/*
 * Static tutorial helpers over w.Tutorial. Advance sets the step and publishes TutorialAdvanced
 * without checking the old step. Each hook therefore first checks that the event concerns the
 * local player's airline and that the tutorial is at one expected step. Together the hooks form a
 * chain through InHall, PassengersComing, CheckingIn, Waiting, PlaneAtGate and PlaneLeft. The
 * remaining predicates tell whether figures may move, room windows may open and hall clicks are
 * blocked.
 */
using Core = OpenAT.Sim.Core;
using Hall = OpenAT.Sim.Hall;

namespace OpenAT.Sim.Tutorial
{
    /// <summary>
    /// The tutorial observes the game and advances the step.
    /// </summary>
    public static class TutorialEngine
    {
        /// <summary>
        /// Unlike At, Running also needs difficulty 0.
        /// </summary>
        public static bool Running(World w) => w.Tutorial.Active && w.Difficulty == 0;
        public static bool At(World w, int step) => w.Tutorial.Active && w.Tutorial.Step == step;

        /// <summary>Sets the step and publishes it.</summary>
        public static void Advance(World w, int to, bool skipCurrent,
            object[] args, params int[] texts)
        {
            int from = w.Tutorial.Step;
            w.Tutorial.Step = to;
            w.Events.Publish(new TutorialAdvanced(w.Local, from, to, skipCurrent, texts, args));
        }

        /// <summary>
        /// While the tutorial runs at difficulty 0, figures stay still until step GoToBoss.
        /// </summary>
        public static bool FiguresMayMove(World w) =>
            w.Difficulty != 0 || !w.Tutorial.Active || w.Tutorial.Step >= TutorialStep.GoToBoss;

        /// <summary>
        /// Under the same condition, windows are allowed at step 0 and from step 1200 on, and
        /// blocked for steps from 1 to 1199.
        /// </summary>
        public static bool RoomWindowsAllowed(World w) =>
            w.Difficulty != 0 || !w.Tutorial.Active || w.Tutorial.Step == 0
            || w.Tutorial.Step >= 1200;

        public static bool HallClicksBlocked(World w) => At(w, TutorialStep.GoToOffice);

        /// <summary>First traveller at step 1600: placed at the leftmost of the sampled spots.</summary>
        public static bool SpawnFirstPassenger(World w, Hall.HallState hall, Core.TeakRand rand,
            int airline, int planeId, int planIndex)
        {
            // False means nothing happened: either the airline is not the local one or the
            // tutorial is not at InHall.
            if (airline != w.LocalPlayer || !At(w, TutorialStep.InHall)) return false;

            // 101 samples in all; the one with the smallest X wins, and a null first sample is
            // replaced by any later hit.
            var place = hall.RandomRune(Hall.RuneId.Creation, type: 0, rand);
            for (int i = 0; i < 100; i++)
            {
                var cand = hall.RandomRune(Hall.RuneId.Creation, type: 0, rand);
                if (cand.HasValue && (!place.HasValue || cand.Value.X < place.Value.X))
                    place = cand;
            }

            int kind = rand.Rand(2);
            int id = hall.CustomerId(sex: 0, kind, rand);
            // With no spot or no customer id nobody is queued, yet the step still advances and
            // true is returned.
            if (place.HasValue && id >= 0)
                hall.AddPersonToQueue(id, place.Value, Hall.Reason.Flying,
                    airline, planeId, planIndex, Hall.Mood.Ticket, first: false);

            // Null args become an empty array inside TutorialAdvanced.
            Advance(w, TutorialStep.PassengersComing, skipCurrent: true, null, 1602);
            return true;
        }

        public static void PassengerAtCheckIn(World w, int airline)
        {
            if (airline == w.LocalPlayer && At(w, TutorialStep.PassengersComing))
                Advance(w, TutorialStep.CheckingIn, skipCurrent: true, null, 1603);
        }

        public static void PassengerInWaitingZone(World w, int airline)
        {
            if (airline == w.LocalPlayer && At(w, TutorialStep.CheckingIn))
                Advance(w, TutorialStep.Waiting, skipCurrent: true, null, 1604);
        }

        public static void PlaneReachedGate(World w, int airline)
        {
            if (airline == w.LocalPlayer && At(w, TutorialStep.Waiting))
                Advance(w, TutorialStep.PlaneAtGate, skipCurrent: true, null, 1605);
        }

        public static void PlaneLeftGate(World w, int airline)
        {
            if (airline != w.LocalPlayer || !At(w, TutorialStep.PlaneAtGate)) return;
            // Monolog is set before Advance, so handlers of the event already see it.
            w.Tutorial.Monolog = true;
            Advance(w, TutorialStep.PlaneLeft, skipCurrent: true, null, 1606, 2000);
        }
    }
}
