/*
 * Polls each frame for a strike-end notice owed to the local player and delivers it once every
 * gate passes. The notice must be due and the day in play. No options screen, busy UI or other
 * call may be open. The player needs a phone or must stand in the office or personal room. The
 * marking command must succeed before anything is shown; then time stops and the dialog either
 * starts in the personal room or arrives as a phone call leading there.
 */
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Staff;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Rooms.Rivals;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Session
{
    /// <summary>
    /// Lets the staff clerk call the player once a strike is over: in the personal room
    /// the dialog starts there, elsewhere it comes in as a phone call.
    /// </summary>
    public sealed class StrikeEndCall : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var go = new GameObject("OpenAT.StrikeEndCall");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<StrikeEndCall>();
        }

        void Update()
        {
            GameApp app = GameApp.Instance;
            World w = app?.Session?.World;
            if (w == null || app.Assets == null)
            {
                return;
            }
            Player me = w.Local;
            if (!StrikeEndNotifiedCommand.Due(w, me))
            {
                return;
            }
            if (w.Clock.State != DayState.Playing || w.CallItADay || me.CalledItADay)
            {
                return;
            }
            foreach (GameScreen s in app.Screens.All)
            {
                if (s is OptionsScreen)
                {
                    return;
                }
            }
            if (GameFlow.UiBusy(app) || app.Rooms.Phone != null || RivalCallScreen.IsOpen(app))
            {
                return;
            }

            int player = w.LocalPlayer;
            int room = app.Rooms.CurrentRoom;
            int personal = RoomIds.PersonalOf(player);
            bool inPersonal = room == personal;
            if (!me.HasItem(OpenAT.Sim.Items.ItemId.Phone) && room != RoomIds.OfficeOf(player) && !inPersonal)
            {
                return;
            }

            // Speaker and text follow the player and the strike type: player 2 gets speaker 5, and
            // strike type 3 gives text 1003.
            int speaker = 1 + 2 * player;
            int text = 1000 + me.StrikeEndType;
            // The notice is marked through the world command first; if the command is refused,
            // nothing is shown and the checks run again next frame.
            if (!w.Execute<StrikeEndNotifiedCommand>(new StrikeEndNotifiedCommand(player)).Ok)
            {
                return;
            }
            me.GameSpeed = 0;
            if (app.Session != null)
            {
                app.Session.Driver.Warp = false;
            }
            Debug.Log("OpenAT strike: the staff clerk calls about the end of the strike (" + text + ")");

            if (inPersonal && app.Rooms.Current != null)
            {
                app.Rooms.Current.StartDialog(speaker, DialogMedium.Air, text, -1, -1);
                return;
            }

            // Outside the personal room, a new personal room screen is built as the call's target.
            // The phone screen is stored in Rooms.Phone, which the busy checks above read.
            RoomScreen target = RoomRegistry.Create(personal);
            if (target == null)
            {
                return;
            }
            app.Audio.Play("SOUND/Phone.raw", 1f);
            PhoneCallScreen phone = new PhoneCallScreen(target, speaker, text);
            app.Rooms.Phone = phone;
            app.Screens.Push(phone);
        }
    }
}
