using System;
using System.IO;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using UnityEngine;


namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// A debug-only way to put a design the game never made into the local
    /// player's hands.
    ///
    /// <code>
    /// OpenAT.App -openat-debug-designplane /any/path/aircraft.pln
    /// </code>
    ///
    /// At the next new game the first plane of the local player becomes that
    /// design's plane: its model name, seats, speed and range.
    /// </summary>
    public static class DesignDebug
    {
        private const string Flag = "-openat-debug-designplane";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            // Without the flag nothing is registered, so ordinary new games are unaffected.
            string file = Boot.CommandLine.Value(Flag);
            if (string.IsNullOrEmpty(file))
                return;
            // Registered before the first scene loads so that it is in place before any new game
            // is set up.
            World.SetupStepFactories.Add(() => new Step(file));
            Debug.Log("OpenAT debug: designer plane from " + file);
        }

        private sealed class Step : ISetupStep
        {
            private readonly string _file;
            public Step(string file) { _file = file; }
            public string Name => "debug.designplane";
            /// <summary>
            /// The order value places this step among the world setup steps; it has to run after
            /// the starting fleet exists.
            /// </summary>
            public int Order => 945;

            public void Apply(World w, NewGameSettings s)
            {
                PlaneDesign design;
                // A missing or unreadable file only logs a warning; the new game starts unchanged.
                try { design = PlaneDesign.ReadPln(File.ReadAllBytes(_file)); }
                catch (Exception e)
                {
                    Debug.LogWarning("OpenAT debug: cannot read " + _file + ": " + e.Message);
                    return;
                }
                var pl = w.Players[s.LocalPlayer];
                // Nothing changes when the player has no plane or the design cannot be built from
                // the catalogue.
                if (pl.Planes.Count == 0 || !design.IsBuildable(w.DesignCatalog))
                    return;

                Sim.Fleet.Plane plane = pl.Planes[0];
                DesignStats st = design.Stats(w.DesignCatalog);
                // A TypeId of -1 detaches the plane from the stock types, so its figures come from
                // the design fields set below.
                plane.TypeId = -1;
                plane.Design = design;
                plane.Model = design.Name;
                plane.Seats = st.Seats;
                plane.Speed = st.Speed;
                plane.Range = st.Range;
                Debug.Log("OpenAT debug: " + plane.Name + " is now the design '" + design.Name + "'");
            }
        }
    }
}
