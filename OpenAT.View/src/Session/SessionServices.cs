/*
 * Runs as a persistent object created after the first scene loads, polling GameApp every frame
 * late in the execution order. A one-time Boot applies command-line options, and each frame the
 * event subscriptions are rebound whenever the session's world changes. Handlers only record
 * requests in fields (an autosave reason, a calling airline), and Update acts on them after its
 * world check. Update also restores a saved airport camera, logs camera debug output and rings
 * pending rival calls when the player can take them.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Core;
using OpenAT.Sim.Missions;
using OpenAT.Sim.Save;
using OpenAT.Sim.Stats;
using OpenAT.View.Airport;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Rivals;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Session
{
    /// <summary>
    /// Binds the session-wide services to the running world and polls them each frame:
    /// autosaves, campaign progress and phone calls from rival airlines.
    ///
    /// Command line (dev + tests only): -openat-load 1 starts the game from save slot 1
    /// instead of the title menu, so that a run can be driven headlessly.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class SessionServices : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var go = new GameObject("OpenAT.SessionServices");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SessionServices>();
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match of name, or null; a name in
        /// last place has no value and is not matched.
        /// </summary>
        static string Arg(string name)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
            {
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return a[i + 1];
                }
            }
            return null;
        }

        static bool Flag(string name)
        {
            return Array.FindIndex(Environment.GetCommandLineArgs(), a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        // Subscriptions are bound to the world, which only exists once a session does.
        readonly List<IDisposable> _subs = new List<IDisposable>();
        World _world;
        AutosaveReason? _autosave;
        bool _bootDone;
        int _pendingCall = -1;
        /// <summary>
        /// Read once from the command line when the type is initialised.
        /// </summary>
        static readonly bool _camDebug = Flag("-openat-camdebug");
        /// <summary>
        /// -2 means -openat-rivalcall has not been read yet, -1 means no test call is due, and 0 to
        /// 3 is the airline to ring.
        /// </summary>
        int _testCall = -2;

        void Update()
        {
            GameApp app = GameApp.Instance;
            if (app == null)
            {
                return;
            }

            // Boot runs once, on the first frame on which assets exist.
            if (!_bootDone && app.Assets != null)
            {
                Boot(app);
            }

            World w = app.Session != null ? app.Session.World : null;
            // Any change of world, including to or from null, drops the old subscriptions and any
            // pending autosave or call.
            if (!ReferenceEquals(w, _world))
            {
                Bind(w);
            }
            if (w == null)
            {

                return;
            }

            if (_autosave.HasValue)
            {
                // Cleared before writing, so a failed save is not retried on the next frame.
                AutosaveReason reason = _autosave.Value;
                _autosave = null;
                WriteAutosave(app, reason);
            }

            if (SaveSlots.PendingCamera.HasValue)
            {
                foreach (GameScreen s in app.Screens.All)
                {
                    AirportScreen a = s as AirportScreen;
                    // The camera goes to the first airport screen that is not the hall being
                    // replaced. The pending value is cleared only then, so it waits until such a
                    // screen exists.
                    if (a != null && !ReferenceEquals(s, SaveSlots.ReplacedHall))
                    {
                        a.RestoreCamera(SaveSlots.PendingCamera.Value.x, SaveSlots.PendingCamera.Value.y);
                        Debug.Log("OpenAT load: airport camera restored to " + a.ViewX + "," + a.ViewY);
                        SaveSlots.PendingCamera = null;
                        break;
                    }
                }
            }

            // With -openat-camdebug set, logs the view and the player's screen X every 30 frames.
            if (_camDebug && Time.frameCount % 30 == 0)
            {
                foreach (GameScreen s in app.Screens.All)
                {
                    AirportScreen a = s as AirportScreen;
                    if (a != null)
                    {
                        Debug.Log("OpenAT camdebug f" + Time.frameCount + " " + w.Clock.ClockText
                            + " view " + a.ViewX + "," + a.ViewY
                            + " me " + (w.Hall == null ? null : w.Hall.PlayerPerson(w.LocalPlayer)?.ScreenPos.X));
                    }
                }
            }

            TestCall(app, w);
            if (_pendingCall >= 0)
            {
                // The call is taken off either way, so a call that can't get through now is
                // dropped, not held.
                int caller = _pendingCall;
                _pendingCall = -1;
                if (CanTakeCall(app, w))
                {
                    Ring(app, w, caller);
                }
                else
                {
                    Debug.Log("OpenAT rival call from airline " + caller + " dropped: player not reachable");
                }
            }
        }

        void Boot(GameApp app)
        {
            _bootDone = true;
            if (Flag("-openat-unlockall"))
            {
                MissionProgressStore.UnlockAll();
            }
            string load = Arg("-openat-load");
            int slot;
            // A missing or non-numeric slot does nothing; only a parsed slot whose load fails is
            // logged.
            if (load != null && int.TryParse(load, out slot) && !SaveSlots.Load(app, slot))
            {
                Debug.LogError("OpenAT: -openat-load " + slot + " failed");
            }
        }

        void Bind(World w)
        {
            foreach (IDisposable s in _subs)
            {
                s.Dispose();
            }
            _subs.Clear();
            _autosave = null;
            _pendingCall = -1;
            _world = w;
            if (w == null)
            {
                return;
            }
            // Besides noting the reason, this sets EndBatch on the session driver; the save itself
            // is written in Update.
            _subs.Add(w.Events.Subscribe<AutosaveRequested>(e =>
            {
                _autosave = e.Reason;
                SimDriver d = GameApp.Instance != null && GameApp.Instance.Session != null ? GameApp.Instance.Session.Driver : null;
                if (d != null)
                {
                    d.EndBatch = true;
                }
            }));

            // Only a win by the local player is recorded, at the world's difficulty.
            _subs.Add(w.Events.Subscribe<MissionWon>(e =>
            {
                if (e.Player != null && e.Player.Index == w.LocalPlayer)
                {
                    MissionProgressStore.RecordWin(w.Difficulty);
                }
            }));

            _subs.Add(w.Events.Subscribe<HighscoreOffered>(HighscoreStore.Offer));

            _subs.Add(w.Events.Subscribe<RobotPhoneCall>(e =>
            {
                // Only calls to the local player from a known robot are kept, and a later call in
                // the same frame replaces an earlier one.
                if (e.Human != null && e.Human.Index == w.LocalPlayer && e.Robot != null)
                {
                    _pendingCall = e.Robot.Index;
                }
            }));
        }

        static void WriteAutosave(GameApp app, AutosaveReason reason)
        {
            if (!OptionsScreen.Get("Autosave", true))
            {
                return;
            }
            // The autosave always goes to slot 11, named by text Misc 5000 when that text exists.
            string saveName = app.Assets.StdText.GetOr("Misc", 5000, null);
            if (!SaveSlots.Save(app, 11, saveName))
            {
                return;
            }
            // A bankruptcy autosave also queues an urgent assistant line, but only after the save
            // succeeds.
            if (reason == AutosaveReason.Bankruptcy)
            {
                string line = app.Assets.StdText.Get("Advi", 500);
                if (line != null)
                {
                    app.Advisors.Queue(AdvisorKind.Assistant, line, AdvisorUrgency.Urgent);
                }
            }
        }

        // A call only gets through while the day runs and the player stands in a room
        // with nothing else open on top of it.
        static bool CanTakeCall(GameApp app, World w)
        {
            // No call while the day is not in play, or while the player or the world has called it
            // a day.
            if (w.Clock.State != DayState.Playing || w.CallItADay || w.Local.CalledItADay)
            {
                return false;
            }
            RoomScreen room = app.Rooms.Current;
            // The current room must itself be the top screen, so any overlay pushed over it blocks
            // the call.
            if (room == null || !ReferenceEquals(app.Screens.Top, room))
            {
                return false;
            }
            if (GameFlow.UiBusy(app) || app.Rooms.Phone != null || RivalCallScreen.IsOpen(app))
            {
                return false;
            }
            return true;
        }

        static void Ring(GameApp app, World w, int caller)
        {
            Debug.Log("OpenAT rival call: airline " + caller + " (" + w.Players[caller].Airline + ") calls");
            app.Audio.Play("SOUND/phone.raw", 1f);
            w.Local.GameSpeed = 0;
            if (app.Session != null)
            {
                app.Session.Driver.Warp = false;
            }
            app.Screens.Push(new RivalCallScreen(caller, true, false));
        }

        // -openat-rivalcall N lets airline N ring once the player can take the call.
        void TestCall(GameApp app, World w)
        {
            if (_testCall == -2)
            {
                _testCall = -1;
                string arg = Arg("-openat-rivalcall");
                int airline;
                // Only airlines 0 to 3 are accepted; anything else leaves the test disabled.
                if (arg != null && int.TryParse(arg, out airline) && airline >= 0 && airline < 4)
                {
                    _testCall = airline;
                }
            }
            // A test airline equal to the local player is never rung, but the value stays set and
            // is checked again each frame.
            if (_testCall < 0 || _testCall == w.LocalPlayer)
            {
                return;
            }
            if (!CanTakeCall(app, w) || w.Clock.Time < 560000)
            {
                return;
            }
            int caller = _testCall;
            _testCall = -1;
            Ring(app, w, caller);
        }
    }
}
