/*
 * Makes sure the app has a world with a hall: before the first scene loads, the hall module is
 * registered and hall data is looked up from the installed game, and EnsureHallSession starts a
 * new game when there is no session yet.
 */
using System;
using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.Data;
using OpenAT.Sim.Hall;
using UnityEngine;

namespace OpenAT.View.Boot
{
    public static class HallBoot
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            HallModule.Register();
            HallContent.Resolver = d => GameApp.Instance?.Assets?.Install is GameInstall i ? HallData.Load(i) : null;
        }

        public static bool Standalone { get; private set; }

        public static World EnsureHallSession(GameApp app)
        {
            if (app.Assets == null) return null;
            Init();
            bool created = false;
            if (app.Session == null)
            {
                app.Session = GameSession.NewGame(app.Assets, new NewGameSettings());
                created = true;
                // Set only when this call creates the session; true when the named type cannot be
                // resolved.
                Standalone = System.Type.GetType("OpenAT.View.Rooms.Framework.RoomHost, OpenAT.View") == null;
            }
            World w = app.Session.World;
            if (w.Hall == null)
                HallModule.EnsureHall(w, HallContent.For(w.Data) ?? HallData.Load(app.Assets.Install));
            // Only a session created by this call is placed and started, so calling this for an
            // existing session leaves it as it is.
            if (created && w.Hall != null)
            {
                w.Hall.PlaceAfterBriefing();
                w.StartWorkingDay();
            }
            return w;
        }
    }
}
