using System;
using System.Collections.Generic;
using UnityEngine;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Modding;
using OpenAT.Sim.Routes;
using OpenAT.View.Boot;
using OpenAT.View.Screens;
using OpenAT.View.UI;

namespace OpenAT.View.Modding
{
    /// <summary>Converts mod news events into queued advisor mails. Lives through every
    /// rebuild and re-subscribes whenever the session's world changes; writes no
    /// simulation state.</summary>
    public sealed class ModViewServices : MonoBehaviour
    {
        World _world;
        IDisposable _sub;

        [RuntimeInitializeOnLoadMethod]
        static void Create()
        {
            // With no active mods at launch no host exists, so news events go unheard for the
            // whole run; enabling mods takes a restart anyway.
            if (ModBoot.Mods.ActiveCount == 0) return;   // no mods, no host
            var host = new GameObject("OpenAT.ModViewServices");
            DontDestroyOnLoad(host);
            host.AddComponent<ModViewServices>();
        }

        void Update()
        {
            var app = GameApp.Instance;
            var w = app?.Session?.World;
            // Polled each frame because the session's world is swapped on rebuild; the old
            // subscription is disposed before the new one so one event never yields two mails.
            if (w == _world) return;
            _sub?.Dispose();
            _sub = null;
            _world = w;
            if (w == null) return;
            _sub = w.Events.Subscribe<ModNewsEvent>(e =>
            {
                Debug.Log("OpenAT mods: news " + e);
                // Delivered through the game's own advisor mail screen.
                if (e.PlayerIndex < 0 || e.PlayerIndex == w.LocalPlayer)
                    GameApp.Instance?.Advisors.Queue(AdvisorKind.Info, e.Text, AdvisorUrgency.Normal);
            });
        }
    }
}
