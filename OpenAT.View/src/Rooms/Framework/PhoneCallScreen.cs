using OpenAT.View.Render;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Framework
{
    /// <summary>
    /// A phone call held on the screen phone: the called room is drawn in a slice that
    /// rolls in from the right, the call's dialog runs over it, and the slice rolls back
    /// out when the dialog ends.
    /// </summary>
    public sealed class PhoneCallScreen : GameScreen, IDialogStage
    {
        // the slice's resting place / off-screen start
        private const int Rest = 378;
        /// <summary>
        /// The slice starts at x 800, off the 640-wide scene, and stops at Rest = 378; Slice = 340
        /// is its width.
        /// </summary>
        private const int Off = 800;
        private const int Slice = 340;
        private readonly RoomScreen _pane;
        private readonly int _talker;
        private readonly int _par1;
        private DialogSession _dialog;
        private float _x = Off;
        private int _dir = -1; // the screen rolls in first
        private MenuHost _menus;

        public PhoneCallScreen(RoomScreen pane, int talker, int par1)
        {
            _pane = pane;
            _talker = talker;
            _par1 = par1;
        }

        /// <summary>The screens below show through where the slice is not.</summary>
        public override bool Opaque => false;
        public int CanvasX => OX;
        public MenuHost Menus => _menus;
        public bool IsOwnOffice => false;

        public SmackerPerson PartnerAnimation(int talker, DialogMedium medium) =>
            _pane.PartnerAnimation(talker, medium);

        public override void OnEnter()
        {
            // The room screen is never pushed itself, so it gets the app and is prepared here.
            _pane.App = App;
            _pane.IsPhonePane = true; // the room renders its phone variant in this window
            _pane.Prepare();
            _menus = new MenuHost(App, () => CanvasX);
            _dialog = new DialogSession(this);
            _dialog.Start(_talker, DialogMedium.Phone, _par1, -1, -1);
        }

        /// <summary>The call ended: the screen rolls back out.</summary>
        public void OnDialogStopped(int talker)
        {
            // Reversing the direction starts the roll-out; the screen is removed only once it has
            // reached Off.
            _dir = 1;
        }

        public override void Update(InputState input, float dt)
        {
            _pane.Animate(dt);
            if (_dir != 0)
            {
                // At 333px a second, the roll-in from 800 to 378 takes about 1.27 seconds.
                _x += _dir * dt * 333f;
                if (_dir < 0 && _x <= Rest) { _x = Rest; _dir = 0; }
                if (_dir > 0 && _x >= Off)
                {
                    // Phone is cleared before removal so that a new call can start once this
                    // screen is gone.
                    App.Rooms.Phone = null;
                    App.Screens.Remove(this);
                    return;
                }
            }
            // The advisors get no input during a call.
            App.Advisors.Update(dt, CanvasX, input, false);
            _menus.Animate(dt);
            if (_menus.IsOpen)
            {
                _menus.Update(input, dt);
                return;
            }
            if (_dialog.IsOpen)
            {
                _dialog.Update(input, dt);
                return;
            }
            // Clicks not taken by menus or the dialog are consumed, so they don't fall through to
            // the screens below.
            if (input.LeftDown || input.RightDown) input.Consume(); // no click through onto the room
        }

        public override void Draw(Screen2D s)
        {
            int leftX = CanvasX + Mathf.RoundToInt(_x);
            // When the talker is unknown, 160 is used as the offset of the room drawn in the
            // slice.
            int handyOffset = Talkers.Get(_talker)?.HandyOffset ?? 160; // native handy offset
            var clipFrame = App.Ui.Kit.WhiteTrans("gli/glstd.gli", "DIALOG");
            // 9 strips of 52 px, each one 13 px further left than the one above
            for (int k = 0; k < 9; k++)
            {
                // Strip k covers y from -24 + 52k, so strip 0 starts 24px above the top and the
                // nine strips reach 444, cut to 440 by the clip.
                int t = -24 + 52 * k;
                int tx = leftX - 13 * k;
                // Each strip is clipped to the scene and to the slice's right edge, so a strip
                // fully off-screen or beyond the edge is skipped.
                int x0 = Mathf.Max(tx, CanvasX);
                int x1 = Mathf.Min(CanvasX + 640, leftX + Slice);
                if (x1 <= x0) continue;
                s.PushClip(new RectInt(x0, Mathf.Max(0, t), x1 - x0, Mathf.Min(440, t + 52) - Mathf.Max(0, t)));
                // The whole room canvas is redrawn once per strip; only the clip differs.
                _pane.PaneOriginX = leftX - handyOffset;
                _pane.DrawCanvas(s, false);
                s.PopClip();
                // The frame for each strip is drawn 6px left of the strip, clipped to the scene
                // only, so it can show beyond the slice.
                s.PushClip(new RectInt(CanvasX, 0, 640, 440)); // the 640-wide scene
                s.Draw(clipFrame, tx - 6, t);
                s.PopClip();
            }
            _dialog.Draw(s);
            _menus.Draw(s, App.InputNow);
            App.Advisors.Draw(s, CanvasX);
        }
    }
}
