using OpenAT.Sim.Hall;
using UnityEngine;

namespace OpenAT.View.Airport
{
    /// <summary>
    /// A debugging aid for the hall camera: while <see cref="Active"/>, every hall frame logs
    /// where the local player's figure is, the camera's x and the simulation ticks of the frame.
    /// </summary>
    public static class MotionProbe
    {
        public static bool Active;

        public static void Frame(Person me, int viewX, int ticks)
        {
            Debug.Log("OpenAT motion: f" + Time.frameCount + " view " + viewX + " ticks " + ticks
                + " me " + (me != null ? me.ScreenPos.X + "," + me.ScreenPos.Y : "-"));
        }
    }
}
