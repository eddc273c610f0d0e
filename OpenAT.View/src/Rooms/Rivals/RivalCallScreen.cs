using OpenAT.Sim.Hall;
using OpenAT.Sim.Rivals;
using OpenAT.View.Boot;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using UnityEngine;

namespace OpenAT.View.Rooms.Rivals
{
    /// <summary>
    /// A rival boss calling or visiting — the in-game half of the
    /// glberatr.gli animations. The boss's bust slides up from the desk
    /// line while the talk runs and drops again when it ends.
    /// <br/>
    /// The pixels are let through: the office behind stays exactly where
    /// it was.
    /// </summary>
    public sealed class RivalCallScreen : GameScreen, IDialogStage
    {
        /// <summary>
        /// At 9 px per tick a bust of about 120 px is fully up in roughly 14 ticks, about 0.7 s.
        /// </summary>
        const int SlideStep = 9; // px per 0.05 s tick
        const float BoredSeconds = 15f;

        // Rest heights of each boss's bust above the desk line, by
        // telephone and in person.
        static readonly int[] PhoneSlide = { 114, 122, 120, 111 };
        static readonly int[] PersonSlide = { 115, 115, 120, 106 };

        // The talk flap played while the caller speaks, one step per 0.15 s.
        static readonly int[] MouthCycle = {
            0, 2, 1, 3, 2, 3, 0, 1, 2
        };

        readonly int _caller;
        readonly bool _callerLeads;
        DialogSession? _dialog;
        MenuHost? _menus;

        /// <summary>
        /// Defaults to true; not read within this class.
        /// </summary>
        public bool TopicPending = true;

        /// <summary>True while any rival call or talk is running.</summary>
        public static bool IsOpen(GameApp app)
        {
            foreach (var s in app.Screens.All)
                if (s is RivalCallScreen) return true;
            return false;
        }

        int _slide;
        float _acc, _talkUntil, _idle;
        int _ticker;
        bool _bored;
        bool _closing;
        readonly bool _inPerson;

        public RivalCallScreen(int caller, bool callerLeads = true, bool inPerson = false)
        {
            _caller = caller;
            _callerLeads = callerLeads;
            _inPerson = inPerson;
        }

        /// <summary>
        /// Not opaque, so the office screen beneath keeps drawing.
        /// </summary>
        public override bool Opaque => false;
        public int CanvasX => OX;
        public MenuHost Menus => _menus!;
        /// <summary>This is not your own office.</summary>
        public bool IsOwnOffice => false;
        public int Caller => _caller;

        public override void OnEnter()
        {
            _menus = new MenuHost(App, () => CanvasX);
            _dialog = new DialogSession(this);
            _dialog.Start(Talkers.Competitor, _inPerson ? DialogMedium.Person : DialogMedium.Telephone, _caller,
                _callerLeads ? 1 : 0, -1);
            var w = App.Session?.World;
            // Only a telephone call registers a phone call with the world, and only when a hall
            // exists.
            if (OnPhone && w?.Hall != null)
                w.Execute(new PhoneCallCommand(w.LocalPlayer, _caller));
        }

        /// <summary>
        /// True when this is a telephone call; false when the caller is
        /// standing in your office.
        /// </summary>
        public bool OnPhone => !_inPerson;

        public override void OnExit()
        {
            _dialog?.Stop();
            App.Audio.StopVoice();
            var w = App.Session?.World;
            // The end matches the start: a visit ends the talk, a phone call clears the call with
            // caller -1.
            if (_inPerson && w?.Hall != null)
                w.Execute(new EndTalkCommand(w.LocalPlayer));
            if (!_inPerson && w?.Hall != null)
                w.Execute(new PhoneCallCommand(w.LocalPlayer, -1));
        }

        // IDialogStage
        public void OnDialogStopped(int talker)
        {
            // The screen stays until the bust has slid back to 0; Update then removes it.
            _closing = true;
        }
        public void PartnerTalks(int id) => _talkUntil = Time.unscaledTime + 2.5f;

        // The bust is drawn by this screen, so the dialog gets no partner
        // animation.
        public SmackerPerson? PartnerAnimation(int talker, DialogMedium medium) => null;

        public override void Update(InputState input, float dt)
        {
            _acc += dt;
            // Fixed 0.05 s steps, so the slide speed does not depend on frame rate; a long frame
            // runs several steps.
            while (_acc >= 0.05f)
            {
                _acc -= 0.05f;
                _ticker++;
                // The caller index is clamped to 0..3 for both the slide tables and the frame
                // names.
                int target = (_inPerson ? PersonSlide : PhoneSlide)[Mathf.Clamp(_caller, 0, 3)];
                _slide = _closing ? Mathf.Max(0, _slide - SlideStep) : Mathf.Min(target, _slide + SlideStep);
            }

            App.Advisors.Update(dt, CanvasX, input, false);
            if (_closing)
            {
                if (_slide == 0) App.Screens.Remove(this);
                return;
            }
            _menus!.Animate(dt);
            if (_menus.IsOpen)
            {
                _menus.Update(input, dt);
                return;
            }

            // Any click resets the idle timer.
            if (input.LeftDown || input.RightDown) _idle = 0f; else _idle += dt;
            if (_dialog!.IsOpen)
            {
                // The first idle timeout of 15 s makes the rival say line 2499; a second one ends
                // the dialog.
                if (_idle > BoredSeconds && _dialog.BubbleShown && !App.Audio.VoicePlaying)
                {
                    _idle = 0f;
                    if (_bored) { _dialog.Stop(); return; }
                    _bored = true;
                    App.Session?.World.Execute(new RivalBoredCommand(_caller));
                    _dialog.Say(2499);
                    PartnerTalks(2499);
                }
                _dialog.Update(input, dt);
            }
            else if (input.LeftDown || input.RightDown) input.Consume();
        }

        public override void Draw(Screen2D s)
        {
            int ox = CanvasX;
            int desk = s.Height - 40;
            if (_slide > 0)
            {
                // In-person frames are 01..04, telephone frames 05..08; the
                // talk flap picks among them while the caller speaks.
                int act = Time.unscaledTime < _talkUntil || App.Audio.VoicePlaying && _dialog != null && _dialog.BubbleShown
                    ? MouthCycle[(int)(Time.unscaledTime / 0.15f) % MouthCycle.Length]
                    : 0;
                var tex = App.Assets.Texture("gli/glberatr.gli",
                    $"BER9{Mathf.Clamp(_caller, 0, 3) + 1}_{act + (_inPerson ? 0 : 4) + 1:00}");
                // The caller is only visible above the desk line.
                s.PushClip(new RectInt(0, 0, s.Width, desk));
                // Right-aligned on the 640 px canvas and raised by _slide from the desk line.
                s.Draw(tex, ox + 640 - tex.width, desk - _slide, new RectInt(0, 0, tex.width, tex.height), new Color32(255, 255, 255, 255), true);
                s.PopClip();
            }
            _dialog?.Draw(s);
            _menus?.Draw(s, App.InputNow);
            App.Advisors.Draw(s, ox);
        }
    }
}
