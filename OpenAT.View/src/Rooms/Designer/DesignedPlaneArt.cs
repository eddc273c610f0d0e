using OpenAT.Sim;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;


namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The art of a plane built at the desk.
    /// </summary>
    public static class DesignedPlaneArt
    {
        /// <summary>The side-view bitmap name for a design's short name.</summary>
        public static string SideBitmap(string shortName)
            => "P2D_" + shortName;
    }
}
