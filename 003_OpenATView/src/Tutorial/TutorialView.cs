using OpenAT.Sim.Tutorial;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using UnityEngine;

namespace OpenAT.View.Tutorial
{
    /// <summary>The tutorial steps the planner rooms wait for.</summary>
    public static class Lessons
    {
        public static class Trans
        {
            /// <summary>The step at which the player opens the planes tab of the Filofax.</summary>
            public const int FlightTab = TutorialStep.OpenPlanes;
        }
    }

    /// <summary>
    /// The tutorial's part on screen: its button on the status bar, the glows around what to
    /// click next and the clicks it holds back. Declared here for the screens that ask it; the
    /// tutorial on screen is still to come, so it reports itself inactive and lets every click
    /// through.
    /// </summary>
    public static class TutorialView
    {
        public static bool Active => false;

        /// <summary>Ends the tutorial.</summary>
        public static void Cancel(GameApp app) { }

        /// <summary>Whether the point is over the tutorial button of the status bar.</summary>
        public static bool OverButton(int width, Vector2Int p, int top) => false;

        /// <summary>True when the tutorial holds back a click on the room's hot spot.</summary>
        public static bool BlockClick(RoomScreen room, int id) => false;

        /// <summary>True when the tutorial holds back a right click in the room.</summary>
        public static bool BlockRightClick(RoomScreen room) => false;

        /// <summary>Draws the glows around what the player should click next.</summary>
        public static void DrawGlows(Screen2D s, int canvasX, int roomId, Vector2Int? blockOrigin) { }

        /// <summary>The Filofax tabs the tutorial opens the planner on; false when it sets none.</summary>
        public static bool InitialFilofax(out int left, out int right)
        {
            left = right = 0;
            return false;
        }

        public static bool LeftTabAllowed => true;

        public static bool RightTabAllowed(int tab) => true;

        public static void LeftTabOpened(int tab) { }

        public static void RightTabOpened(int tab) { }

        /// <summary>Whether the tutorial is at the given step.</summary>
        public static bool At(int step) => false;
    }
}
