/*
 * Runs one timed picture sequence for a room. Update counts down a timer measured in seconds,
 * which are built from ticks. When the timer runs out, Update moves the frame index forward or
 * picks a random one. Draw turns the current index into a zero-padded picture key in one library.
 * The constructor, Start and Update all share the timer for both the prelude wait and the
 * per-frame delay.
 */
using OpenAT.View.Boot;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Framework
{
    /// <summary>
    /// A room picture animation: a still for the prelude, then Count frames
    /// a given number of ticks apart. The picture is Prefix + frame number.
    /// </summary>
    public sealed class FrameAnimation
    {
        /// <summary>The length of one tick in seconds; all timings are given in ticks.</summary>
        public const float TickSeconds = 0.032f;

        private readonly string _lib;
        private readonly string _sound;
        private string _prefix;

        public string Prefix
        {
            get => _prefix;
            set => _prefix = value;
        }

        private readonly int _count;
        private readonly int _first;
        private readonly int _digits;
        private readonly AnimMode _mode;
        private readonly bool _showFirst;
        private readonly float _speed;
        private readonly float _cyclicWait;
        private float _timer;
        private int _frame = -1;
        private bool _running;
        private readonly System.Random _rng = new System.Random();

        public FrameAnimation(string lib, string prefix, int count, AnimMode mode, int prelude = 0, int speed = 1, int cyclicWait = 0, string sound = null, bool showFirst = true, int first = 1, int digits = 2)
        {
            _lib = lib;
            _prefix = prefix;
            _count = count;
            _mode = mode;
            // Speeds below one are raised to one tick, so the frame delay is never zero. A speed
            // of 3 gives 3 × 0.032 = 0.096 s per frame.
            _speed = Mathf.Max(1, speed) * TickSeconds;
            _cyclicWait = cyclicWait * TickSeconds;
            _sound = sound;
            _showFirst = showFirst;
            _first = first;
            _digits = digits;
            // The first countdown is the prelude. For example, prelude 10 waits 0.32 s before
            // Update first calls Start.
            _timer = prelude * TickSeconds;
            _frame = showFirst ? 0 : -1;
        }

        /// <summary>The current frame, -1 while the still picture is up.</summary>
        public int Frame => _frame;

        public void Start(GameAudio audio)
        {
            _running = true;
            _frame = 0;
            // Resets the countdown to a full frame delay, which drops any overshoot left from the
            // Update call that triggered Start.
            _timer = _speed;
            if (_sound != null)
            {
                audio?.Play("SOUND/" + _sound);
            }
        }

        public void Update(float dt, GameAudio audio)
        {
            // In Never mode the animation stands still until Start is called from outside.
            if (_mode == AnimMode.Never && !_running)
            {
                return;
            }

            _timer -= dt;
            if (_timer > 0)
            {
                return;
            }

            if (_mode == AnimMode.Random)
            {
                // Random mode ignores the running flag and picks any frame from 0 to Count-1 after
                // each delay, so it never shows the still.
                _frame = _rng.Next(_count);
                _timer += _speed;
                return;
            }

            if (!_running)
            {
                Start(audio);
                return;
            }

            _frame++;
            // Adding the delay, instead of assigning it, keeps the leftover time, so a long frame
            // does not slow down the whole sequence.
            _timer += _speed;
            if (_frame < _count)
            {
                return;
            }

            // Past the last frame, Once holds the final frame. Repeat and Never fall back to the
            // still, which is frame 0 or -1 as showFirst chose.
            _running = false;
            if (_mode == AnimMode.Once)
            {
                _frame = _count - 1;
                _timer = float.MaxValue;
            }
            else
            {
                _frame = _showFirst ? 0 : -1;
                if (_mode == AnimMode.Repeat)
                {
                    // Repeat waits at least one frame delay, or longer if a cyclic wait was given,
                    // before Update restarts it through Start.
                    _timer = Mathf.Max(_speed, _cyclicWait);
                }
                else if (_mode == AnimMode.Never)
                {
                    _timer = float.MaxValue;
                }
            }
        }

        public void Draw(Screen2D s, GameAssets assets, int x, int y)
        {
            if (_frame < 0)
            {
                return;
            }

            // For example, prefix "A", first 1, frame 4 and digits 2 give the key "A05".
            string key = _prefix + (_first + _frame).ToString(new string('0', _digits));
            // A missing picture is skipped, so a gap in the library only leaves that frame
            // undrawn.
            if (!assets.Has(_lib, key))
            {
                return;
            }

            s.Draw(assets.Texture(_lib, key), x, y);
        }
    }
}
