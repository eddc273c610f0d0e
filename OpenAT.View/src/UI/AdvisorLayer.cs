using System;
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.UI
{
    /// <summary>
    /// The on-screen advisor dialog: the bottom-edge figure with a word
    /// balloon. It slides up/down in 9-px steps, the mouth cycles while
    /// talking, blinks in between, and a click skips the wait.
    /// <para/>
    /// Integration: call Queue() from game logic. Comments talk over a
    /// running comment of the same advisor; urgent speeches cut the queue.
    /// </summary>
    public sealed class AdvisorLayer
    {
        readonly GameApp _app;
        Message _current;
        Message _last;
        int _slide;                 // pixels currently risen
        int _talkTicks;
        int _ticker;
        bool _leaving;
        bool _playerShown;          // the boss figure next to them
        int _playerSlide;
        public bool PlayerPhone;   // boss figure in its phone pose
        // blinking: a 30..179 tick delay derived from the tick counter, minus
        // one per tick, blinking while it is under three
        int _blinkIn = 60;

        /// <summary>
        /// Keep the figure up after its last line while nothing else is
        /// queued and the boss figure is down.
        /// </summary>
        public bool Monolog;

        public AdvisorLayer(GameApp app) => _app = app;

        public bool HasLast => _last != null;
        public bool Showing => _current != null;

        /// <summary>Speech has finished (queue empty and nothing left to say).</summary>
        public bool Silent => _queue.Count == 0 &&
            (_current == null || _leaving || (_talkTicks <= 0 && _slide >= SlideHeight(_current.Kind)));
        /// <summary>Click-through equivalent: end the current line's hold so
        /// the queue moves on.</summary>
        public void SkipCurrent() { if (_current != null) _talkTicks = 0; }
        /// <summary>The boss stepped out while someone was talking: drop
        /// everything not yet said and let the current line run out.</summary>
        public void ClearQueue()
        {
            _queue.Clear();
            if (_current != null) { _talkTicks = 0; _leaving = true; }
        }
        /// <summary>The boss figure stands beside them.</summary>
        public bool PlayerShown => _playerShown || _playerSlide > 0;

        /// <summary>Optional gate for the boss figure's mouth animation.</summary>
        public Func<bool> PlayerMouthOpen;
        /// <summary>Hide the boss figure while it is raised.</summary>
        public bool HidePlayer;

        /// <summary>Length of one animation tick: 20 ticks a second.</summary>
        public const float TickSeconds = 0.05f;
        float _acc;
        System.IDisposable _sub;
        /// <summary>
        /// The world is compared by reference, so a new World after a load forces a resubscribe.
        /// </summary>
        World _subscribedWorld;            // the world the subscription belongs to — re-Load swaps it

        const int SlideStep = 9;
        static readonly int[] PlayerSlide = { 115, 115, 120, 106 };
        static readonly int[] PlayerPhoneSlide = { 114, 122, 120, 111 };
        // mouth frames of the boss figure while talking
        static readonly int[] MouthCycle = { 0, 2, 1, 3, 2, 3, 0, 1, 2 };
        public int PlayerTalk;              // ticks the boss figure keeps talking

        sealed class Message
        {
            public AdvisorKind Kind;
            public string Text;
            public AdvisorUrgency Urgency;
        }

        readonly List<Message> _queue = new List<Message>();

        void EnsureSubscribed()
        {
            var world = _app.Session?.World;
            if (ReferenceEquals(world, _subscribedWorld)) return;
            // The old subscription is disposed before the new one, so no handler stays on a
            // discarded world.
            _sub?.Dispose();                                // its old bus is gone with its world
            _subscribedWorld = world;
            _queue.Clear();                                 // …and any line still pending in the old world
            _current = null;                                // …the speech it was playing
            _slide = 0;
            if (world != null)
                _sub = world.Events.Subscribe<AdvisorMessage>(OnSimMessage);
        }

        void OnSimMessage(AdvisorMessage m)
        {
            // Messages for other players are dropped; only the local player's advisor speaks.
            if (!ReferenceEquals(m.Player, _app.Session?.Local)) return;
            string template = _app.Assets.StdText.Get("Advi", m.TextId);
            if (template == null) return;
            string text = DialogText.Format(template, m.Args ?? Array.Empty<object>());
            // a second paragraph appended to the first
            if (m.AppendTextId != 0)
            {
                var extra = _app.Assets.StdText.Get("Advi", m.AppendTextId);
                if (extra != null) text += " " + extra;
            }
            // The advisor number is clamped to 0..9 before the cast.
            Queue((AdvisorKind)Mathf.Clamp(m.Advisor, 0, 9), text,
                m.Comment ? AdvisorUrgency.Comment : AdvisorUrgency.Normal);
        }

        public void Queue(AdvisorKind kind, string text,
            AdvisorUrgency urgency = AdvisorUrgency.Normal)
        {
            if (urgency == AdvisorUrgency.Comment)
            {
                // A comment replaces any queued comment from the same advisor.
                _queue.RemoveAll(q => q.Kind == kind && q.Urgency == AdvisorUrgency.Comment);
                if (_current != null && _current.Kind == kind &&
                    _current.Urgency == AdvisorUrgency.Comment)
                {
                    // An empty comment is the signal to take down that advisor's running comment.
                    if (string.IsNullOrEmpty(text)) { _leaving = true; return; }   // switch it off
                    // speak over: replace the running line and keep its slide
                    // where it is
                    _current.Text = text;
                    // it rises again unless the dialog has the stage
                    if (!_playerShown) _leaving = false;
                    // Hold time is 10 ticks plus 2 per character, e.g. 40 characters give 90
                    // ticks, 4.5 s at 20 ticks a second.
                    _talkTicks = 10 + 2 * text.Length;
                    return;
                }
                if (string.IsNullOrEmpty(text)) return;    // nothing running to switch off
            }
            if (string.IsNullOrEmpty(text)) return;
            // Duplicate text is dropped whether it is queued or currently showing.
            foreach (var q in _queue) if (q.Text == text) return;   // don't repeat
            if (_current != null && _current.Text == text) return;
            // The queue holds at most 15 lines; anything past that is discarded.
            if (_queue.Count >= 15) return;                          // MAX_MESSAGES
            var msg = new Message { Kind = kind, Text = text, Urgency = urgency };
            if (urgency == AdvisorUrgency.Urgent) _queue.Insert(0, msg);  // cut ahead
            else _queue.Add(msg);
        }

        /// <summary>"Once more" button: queue the last line again.</summary>
        public void RepeatLast()
        {
            if (_last != null)
                Queue(_last.Kind, _last.Text, _last.Urgency == AdvisorUrgency.Comment
                    ? AdvisorUrgency.Comment : AdvisorUrgency.Urgent);
        }

        /// <summary>No-comments button: drop every queued comment.</summary>
        public void NoComments()
        {
            _queue.RemoveAll(q => q.Urgency == AdvisorUrgency.Comment);
        }

        public void Skip()
        {
            if (_current != null) _talkTicks = 0;   // next tick: slide down / next line
        }

        /// <summary>Raise (on) or lower (off) the boss figure beside the
        /// dialog.</summary>
        public void SetDialogMode(bool on, bool phone = false)
        {
            _playerShown = on;
            PlayerPhone = phone;
            if (on && _current != null) _leaving = true;   // the dialog has the stage now
            if (!on) PlayerTalk = 0;
        }

        public void Update(float dt, int canvasX, InputState input, bool allowClick)
        {
            EnsureSubscribed();
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            // Capped at one second of backlog, so a long frame runs at most 20 ticks.
            _acc = Mathf.Min(_acc + dt, 1f);
            while (_acc >= TickSeconds) { _acc -= TickSeconds; Tick(); }

            if (allowClick && _current != null && !_leaving &&
                input.LeftDown && !input.Consumed)
            {
                var r = FigureRect(canvasX);
                // The click target is the figure or its balloon; the click is consumed so nothing
                // underneath also reacts.
                if (r.Contains(input.Mouse) ||
                    BubbleRect(canvasX).Contains(input.Mouse))
                { Skip(); input.Consume(); }
            }
        }

        void Tick()
        {
            _ticker++;
            int playerTarget = PlayerSlideHeight();
            if (_playerShown)
                _playerSlide = Mathf.Min(playerTarget, _playerSlide + SlideStep);
            else
                _playerSlide = Mathf.Max(0, _playerSlide - SlideStep);

            if (PlayerTalk > 0) PlayerTalk--;
            if (_current == null)
            {
                // the advisor figure rises only once the boss's dialog is down
                if (_queue.Count > 0 && !_playerShown && _playerSlide == 0)
                {
                    _current = _queue[0]; _queue.RemoveAt(0);
                    _last = _current;
                    _talkTicks = 10 + 2 * _current.Text.Length;   // ≈ 100 ms/char
                    _leaving = false;
                }
                return;
            }

            int target = SlideHeight(_current.Kind);
            if (!_leaving)
            {
                if (_slide < target)
                {
                    _slide = Mathf.Min(target, _slide + SlideStep);
                    // While rising, no blink or talk time counts down.
                    return;
                }
                // the blink countdown runs whether or not they are speaking
                _blinkIn--;
                // The new delay is 30..179 ticks, taken from the tick counter without a random
                // generator.
                if (_blinkIn <= 0) _blinkIn = 30 + _ticker * 37 % 150;

                if (_talkTicks > 0) { _talkTicks--; return; }
                // further lines of the same advisor follow on without sliding
                // down, unless the boss figure is up
                int same = _queue.FindIndex(new Predicate<Message>(q => q.Kind == _current.Kind));
                // A queued line from the same advisor can jump ahead of other advisors' lines.
                if (same >= 0 && !_playerShown)
                {
                    _current = _queue[same]; _queue.RemoveAt(same);
                    _last = _current;
                    _talkTicks = 10 + 2 * _current.Text.Length;
                    return;
                }
                // monologs stay up while nothing else is queued
                if (Monolog && !_playerShown && _queue.Count == 0) return;
                _leaving = true;
            }
            _slide = Mathf.Max(0, _slide - SlideStep);
            // Only when fully down is the message cleared, so the next one can rise.
            if (_slide == 0) { _current = null; _leaving = false; }
        }

        int PlayerSlideHeight()
        {
            // The player index is clamped to 0..3 so it always falls inside the slide tables.
            int v = Mathf.Clamp(_app.Session?.World.LocalPlayer ?? 0, 0, 3);
            return PlayerPhone ? PlayerPhoneSlide[v] : PlayerSlide[v];
        }

        // risen height per advisor kind
        static int SlideHeight(AdvisorKind k)
        {
            switch ((int)k)
            {
                case 0: return 126;
                case 8:
                case 9: return 120;
                default: return 142;
            }
        }

        // 0 is the idle frame, 1..2 talking, 3 the blink
        string FigureName(AdvisorKind k, int frame)
        {
            string b = k == AdvisorKind.Security ? "BERA9_"
                     : k == AdvisorKind.Fitness ? "BERA8_"
                     : k == AdvisorKind.Assistant ? "BERA1_" : "BERA2_";
            return b + (frame + 1).ToString("00");
        }

        Texture2D Figure(int frame) =>
            _app.Assets.Texture("gli/glberatr.gli", FigureName(_current.Kind, frame));

        public void Draw(Screen2D s, int canvasX)
        {
            var kit = _app.Ui.Kit;
            if (kit == null) return;
            int figY = s.Height - 40;
            s.PushClip(new RectInt(0, 0, s.Width, figY));   // no overlapping UI

            if (_playerSlide > 0 && !HidePlayer)
            {
                int v = Mathf.Clamp(_app.Session?.World.LocalPlayer ?? 0, 0, 3);
                int mouth = 0;
                if (PlayerTalk > 0 && (PlayerMouthOpen == null || PlayerMouthOpen()))
                    mouth = MouthCycle[(_ticker / 3) % MouthCycle.Length];
                // Phone-pose frames follow the four plain mouth frames, so frame 0 becomes frame
                // 4.
                if (PlayerPhone) mouth += 4;   // phone pose frames
                var tex = _app.Assets.Texture("gli/glberatr.gli", "BER9" + (v + 1) + "_" + (mouth + 1).ToString("00"));
                s.Draw(tex, canvasX, figY - _playerSlide);
            }
            if (_current != null && _slide > 0)
            {
                int frame = 0;
                // Frames animate only once the figure is fully raised and not leaving.
                if (_slide >= SlideHeight(_current.Kind) && !_leaving)
                {
                    if (_talkTicks > 0) frame = 1 + (_ticker / 3) % 2;
                    else if (_blinkIn < 3) frame = 3;
                }
                var fig = Figure(frame);
                s.Draw(fig, canvasX + 640 - fig.width, figY - _slide);

                if (_slide >= SlideHeight(_current.Kind) && !_leaving)
                {
                    var b = BubbleRect(canvasX);
                    int whites = ChooseBubble(kit.SmallBlack, _current.Text);
                    s.Draw(kit.WhiteTrans("gli/glstd.gli", Bubbles[whites]), b.x, b.y);
                    var text = BubbleText[whites];
                    kit.SmallBlack.DrawBlock(s,
                        new RectInt(b.x + text.x, b.y + text.y, text.width, text.height + 4),
                        _current.Text, Color.white, TextAlign.Left, false);
                }
            }
            s.PopClip();
        }

        // balloon sprites and their text areas
        static readonly string[] Bubbles = { "BLASE0", "BLASE1", "BLASE2", "BLASE3" };
        static readonly RectInt[] BubbleText =
        {
            new RectInt(15, 6, 251, 11),
            new RectInt(19, 8, 247, 24),
            new RectInt(32, 8, 276, 44),
            new RectInt(30, 9, 468, 56),
        };

        // the smallest balloon the line fits into, else the largest
        int ChooseBubble(BitmapFont f, string text)
        {
            for (int i = 0; i < Bubbles.Length; i++)
            {
                var r = BubbleText[i];
                // The text is measured without drawing, since the target is null, and a 2-pixel
                // overflow is allowed.
                if (f.DrawBlock(null, new RectInt(0, 0, r.width, 1000), text,
                    Color.black, TextAlign.Left, true) <= r.height + 2) return i;
            }
            return Bubbles.Length - 1;
        }

        RectInt FigureRect(int canvasX)
        {
            if (_current == null) return default;
            var tex = Figure(0);
            int figY = _app.Screen.Height - 40;
            // The hit area covers only the raised part, so it is empty while the figure is down.
            return new RectInt(canvasX + 640 - tex.width, figY - _slide, tex.width, _slide);
        }

        RectInt BubbleRect(int canvasX)
        {
            if (_current == null) return default;
            var kit = _app.Ui.Kit;
            var anchor = BubbleAnchor(_current.Kind);
            var sprite = kit.Std(Bubbles[ChooseBubble(kit.SmallBlack, _current.Text)]);
            var fig = FigureRect(canvasX);
            return new RectInt(
                fig.x + anchor.x - sprite.width,
                fig.y + anchor.y - 14,
                sprite.width, sprite.height);
        }

        static Vector2Int BubbleAnchor(AdvisorKind k)
        {
            switch (k)
            {
                case AdvisorKind.Security:
                case AdvisorKind.Assistant:
                case AdvisorKind.Fitness:
                    return new Vector2Int(26, 56);
                default:
                    return new Vector2Int(10, 84);
            }
        }
    }
}
