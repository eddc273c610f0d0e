/*
 * Connects simulation events to the interface for the local player. The event handlers only record
 * work: a queued fax, a toilet room, a destroyed flag or a pending call. Update carries that work
 * out later, once a menu host is free and the interface is idle. Update rebinds the subscriptions
 * whenever the session's world changes, and rebinding clears all recorded work. The pending call
 * is static so other code can take it through TakeCallFor; otherwise Update delivers it as a
 * dialog in the sabotage room or as a phone call screen.
 */
using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Items;
using OpenAT.Sim.Staff;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Items
{
    /// <summary>
    /// Reacts to the simulation's sabotage, letter and hall events for the
    /// local player: opens the fax popup or queues an advisor hint, opens the
    /// toilet and destruction menus and places the pending call in room 112.
    /// </summary>
    public sealed class SabotageNotifications : MonoBehaviour
    {
        private World _world;
        private readonly List<IDisposable> _subs = new List<IDisposable>();
        /// <summary>
        /// Letters waiting to be shown. Update takes at most one per frame, and only while the
        /// interface is not busy.
        /// </summary>
        private readonly Queue<(int Kind, object[] Args)> _faxes = new Queue<(int, object[])>();
        /// <summary>
        /// The room of a requested toilet menu; 0 means no request.
        /// </summary>
        private int _toiletRoom;
        private bool _destroyed;
        /// <summary>
        /// Static, so TakeCallFor can consume it without an instance. Whichever of Update or a
        /// TakeCallFor caller reads it first takes the call.
        /// </summary>
        private static bool _callPending;

        /// <summary>Creates the persistent host object of the notifications.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            var host = new GameObject("OpenAT.SabotageNotifications");
            // The host survives scene loads, so the subscriptions are only rebound when the world
            // object changes, not on room changes.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<SabotageNotifications>();
        }

        /// <summary>
        /// Takes a pending call: returns whether one was pending and clears it.
        /// </summary>
        internal static bool TakeCallFor(GameApp app)
        {
            if (!_callPending)
            {
                return false;
            }

            // Clearing the flag here keeps Update from also placing the same call.
            _callPending = false;
            return true;
        }

        private static GameApp App => GameApp.Instance;

        private void Bind(World w)
        {
            // Old subscriptions are disposed first, so handlers bound to a previous world stop
            // firing.
            foreach (IDisposable sub in _subs)
            {
                sub.Dispose();
            }

            _subs.Clear();
            _faxes.Clear();
            // Rebinding drops all recorded work, including the static call flag, so nothing from
            // an old world carries into the new one.
            _callPending = false;
            _toiletRoom = 0;
            _destroyed = false;
            _world = w;
            // A null world leaves the component unbound until a session appears.
            if (w == null)
            {
                return;
            }

            _subs.Add(w.Events.Subscribe<PrankExecuted>(OnPrank));
            _subs.Add(w.Events.Subscribe<LetterSent>(OnLetter));
            _subs.Add(w.Events.Subscribe<HallRequest>(OnHallRequest));
        }

        private void OnPrank(PrankExecuted e)
        {
            World w = _world;
            if (w == null || e.Act == null || e.Act.IsForeign)
            {
                return;
            }

            // Only a saboteur matching the local index and owned locally sets up the call.
            if (e.Saboteur != null && e.Saboteur.Index == w.LocalPlayer && e.Saboteur.Owner == Owner.Local)
            {
                _callPending = true;
            }
        }

        private void OnLetter(LetterSent e)
        {
            World w = _world;
            if (w == null || e.Player == null || e.Player.Index != w.LocalPlayer || e.Group != "Lett")
            {
                return;
            }

            // Only ids 501 to 508 become faxes. Update maps them to codes 1 to 8, which also index
            // the popup's Pictures table.
            if (e.TextId < 501 || e.TextId > 508)
            {
                return;
            }

            _faxes.Enqueue((e.TextId, e.Args));
        }

        private void OnHallRequest(HallRequest e)
        {
            World w = _world;
            if (w == null || e.Player != w.LocalPlayer)
            {
                return;
            }

            // Kind 11 records the toilet room and kind 14 the destroyed menu. Other kinds are
            // ignored here.
            if (e.Kind == 11)
            {
                _toiletRoom = e.Room;
            }
            else if (e.Kind == 14)
            {
                _destroyed = true;
            }
        }

        private void Update()
        {
            GameApp app = App;
            if (app == null)
            {
                return;
            }

            World w = app.Session?.World;
            // This is a reference comparison, so starting or ending a session triggers a full
            // rebind.
            if (w != _world)
            {
                Bind(w);
            }

            if (w == null || app.Assets == null)
            {
                return;
            }

            // Nothing is raised while the options screen is open.
            foreach (GameScreen s in app.Screens.All)
            {
                if (s is Screens.OptionsScreen)
                {
                    return;
                }
            }

            // Without a host, every request below simply waits for a later frame.
            IStatusBarHost host = TopHost(app);

            // The room is cleared only after the menu actually opens, so an open menu postpones
            // the request to a later frame.
            if (_toiletRoom != 0 && host?.Menus != null && !host.Menus.IsOpen)
            {
                host.Menus.Open(new WcMenu(_toiletRoom));
                _toiletRoom = 0;
            }

            if (_destroyed && host?.Menus != null && !host.Menus.IsOpen)
            {
                host.Menus.Open(RequestMenu.Create(RequestMenu.Destroyed, null), new Vector2Int(320, 220), 0.17f);
                _destroyed = false;
            }

            // Busy also covers any clock state other than planning. Strike notices, faxes and
            // calls wait until planning; the toilet and destroyed menus do not.
            bool busy = GameFlow.UiBusy(app) || w.Clock.State != DayState.Planning;
            if (host?.Menus != null && !busy && StrikeStartNotifiedCommand.Due(w, w.Local))
            {
                w.Execute(new StrikeStartNotifiedCommand(w.LocalPlayer));
            }

            if (_faxes.Count > 0 && host?.Menus != null && !busy)
            {
                (int kind, object[] args) = _faxes.Dequeue();
                // The code is the letter id less 500. For example, id 503 gives code 3, picture
                // index 3, and advisor text 2304 when the popup is off.
                int code = kind - 500;
                // Code 8 always pops up. Other codes pop up only when the Fax option is on, and it
                // defaults to true.
                bool popup = code == 8 || Screens.OptionsScreen.Get("Fax", true);
                if (popup)
                {
                    host.Menus.Open(new SabotageFaxMenu(code, args), new Vector2Int(320, 220), 0.17f);
                    // Whenever the popup opens, the local game speed is set to 0 and an advisor
                    // comment is queued.
                    app.Session.Local.GameSpeed = 0;
                    string text = app.Assets.StdText.Get("Advi", 2308);
                    if (text != null)
                    {
                        app.Advisors.Queue(AdvisorKind.Assistant, text, AdvisorUrgency.Comment);
                    }
                }
                else if (code <= 5)
                {
                    string text = app.Assets.StdText.Get("Advi", 2301 + code);
                    if (text != null)
                    {
                        app.Advisors.Queue(AdvisorKind.Assistant, DialogText.Format(text, args ?? Array.Empty<object>()), AdvisorUrgency.Normal);
                    }
                }
            }

            // The pending call: started directly in room 112, otherwise
            // played as a phone call with that room.
            if (_callPending && !busy && app.Rooms.Phone == null)
            {
                if (app.Rooms.CurrentRoom == Framework.RoomIds.Sabotage)
                {
                    RoomScreen room = app.Rooms.Current;
                    // Inside the room, the call waits until no dialog or menu is open, and the
                    // flag stays set until then.
                    if (room != null && !room.IsDialogOpen && !room.Menus.IsOpen)
                    {
                        _callPending = false;
                        app.Session.Local.GameSpeed = 0;
                        room.StartDialog(Talkers.Sabotage, DialogMedium.Air, 2000);
                    }
                }
                else
                {
                    RoomScreen room = RoomRegistry.Create(Framework.RoomIds.Sabotage);
                    if (room == null)
                    {
                        // If the room cannot be created, the flag is cleared and the call is
                        // dropped.
                        _callPending = false;
                    }
                    else
                    {
                        _callPending = false;
                        app.Session.Local.GameSpeed = 0;
                        app.Audio.Play("SOUND/Phone.raw");
                        var phone = new PhoneCallScreen(room, Talkers.Sabotage, 2000);
                        // Setting Rooms.Phone makes the check above refuse further calls for as
                        // long as it stays set.
                        app.Rooms.Phone = phone;
                        app.Screens.Push(phone);
                    }
                }
            }
        }

        private static IStatusBarHost TopHost(GameApp app)
        {
            if (app.Rooms.Current != null)
            {
                return app.Rooms.Current;
            }

            IReadOnlyList<GameScreen> all = app.Screens.All;
            // Searches from the end of the screen list and returns the last host found.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (all[i] is IStatusBarHost host)
                {
                    return host;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The fax popup: the letter text on the FAX picture with its picture below.
    /// </summary>
    public sealed class SabotageFaxMenu : PopupMenu
    {
        private const string Lib = "gli/fax.gli";
        private readonly int _kind;
        private readonly object[] _args;

        public SabotageFaxMenu(int kind, object[] args)
        {
            _kind = kind;
            // Null arguments become an empty array, so DialogText.Format always receives an array.
            _args = args ?? Array.Empty<object>();
        }

        public override int Type => MenuIds.SabotageFax;

        public override Vector2Int Size => new Vector2Int(268, 388);

        public override Texture Background => Assets.Texture(Lib, "FAX");

        public override void OnOpen()
        {
            App.Audio.Play("SOUND/printer.raw");
        }

        public override void Update(InputState input, Vector2Int l)
        {
            // Any left press closes the popup.
            if (input.LeftDown)
            {
                Close();
            }
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            string text = Assets.StdText.Get("Lett", 500 + _kind);
            if (text != null)
            {
                Kit.SmallBlack.DrawBlock(s, new RectInt(x + 30, y + 70, 220, 120), OpenAT.View.UI.Dialog.DialogText.Format(text, _args), Color.white, OpenAT.View.Render.TextAlign.Left);
            }

            // Code 0 and codes outside the table draw no picture.
            string picture = _kind >= 0 && _kind < Pictures.Length ? Pictures[_kind] : null;
            if (picture != null && Assets.Has(Lib, picture))
            {
                s.Draw(Assets.Texture(Lib, picture), x + 30, y + 180);
            }
        }

        private static readonly string[] Pictures =
        {
            null, "SALZ", "SKELETT", "REIFEN", "FEUER", "SUPERMAN", "KAPUTT", "KAPUTT", "STREIK"
        };
    }

    /// <summary>
    /// An invisible popup that holds the input while the local player is on
    /// the toilet and plays the flush sound; room 113 is the office toilet.
    /// </summary>
    public sealed class WcMenu : PopupMenu
    {
        private readonly int _room;
        private IDisposable _sub;

        public WcMenu(int room)
        {
            _room = room;
        }

        /// <summary>
        /// The menu type depends only on whether the room is RoomIds.WcF.
        /// </summary>
        public override int Type => _room == Framework.RoomIds.WcF ? MenuIds.WcF : MenuIds.WcM;

        public override Vector2Int Size => new Vector2Int(1, 1);

        public override void OnOpen()
        {
            World w = App.Session?.World;
            if (w != null)
            {
                // The subscription exists only while the menu is open; both Update and OnClosed
                // dispose it.
                _sub = w.Events.Subscribe<HallToiletFlush>(OnFlush);
            }
        }

        private void OnFlush(HallToiletFlush e)
        {
            GameSession session = App.Session;
            // Only unfinished flushes by the local player make a sound.
            if (session == null || e.Player != session.World.LocalPlayer || e.Done)
            {
                return;
            }

            int player = e.Player;
            bool home = e.Room == Framework.RoomIds.WcF;
            string sample;
            if (!home)
            {
                sample = player == 0 ? "ToiletFM.raw" : "Toilet.raw";
            }
            else if (player == 0)
            {
                sample = "Toilet.raw";
            }
            else
            {
                // Range gives 0 to 99: r from 94 to 99 picks the third sample, 61 to 93 the
                // second, and 0 to 60 the first.
                int r = UnityEngine.Random.Range(0, 100);
                sample = r > 93 ? "TOILE3MF.RAW" : r > 60 ? "Toile2MF.raw" : "TOILETMF.RAW";
            }

            App.Audio.Play("SOUND/" + sample);
            // The perfume pickup happens only in the WcF room, for players other than 0, while the
            // world's Perfume flag is set.
            if (home && player != 0 && session.World.Items.Perfume)
            {
                session.World.Execute(new PickUpItemCommand(player, ItemId.Perfume));
            }
        }

        public override void Update(InputState input, Vector2Int l)
        {
            GameSession session = App.Session;
            HallPlayer p = session != null ? session.World.Hall?.Players[session.World.LocalPlayer] : null;
            // The menu closes itself once the local player is no longer on a toilet, or when the
            // session or hall is gone.
            if (p == null || p.OnToilet == 0)
            {
                _sub?.Dispose();
                _sub = null;
                Close();
                return;
            }

            // While the player is on the toilet, all input is consumed here every frame.
            input.Consume();
        }

        public override void OnClosed()
        {
            _sub?.Dispose();
            _sub = null;
        }

        public override void OnRightClick()
        {
        }

        public override bool OnKey(InputState input)
        {
            // Answers true for every key. With the empty right-click and draw handlers, the popup
            // shows nothing.
            return true;
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
        }
    }
}
