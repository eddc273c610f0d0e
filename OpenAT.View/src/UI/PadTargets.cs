using System.Collections.Generic;
using UnityEngine;

namespace OpenAT.View.UI
{
    /// <summary>
    /// The pad cursor's clickables: every rectangle the screen registered this
    /// pass, leaving out any larger than a quarter of the screen. The cursor
    /// picks the smallest rect under it, so it rests on the innermost button.
    /// </summary>
    public sealed class PadTargets
    {
        private readonly List<RectInt> _rects = new List<RectInt>();
        private readonly List<bool> _bar = new List<bool>();
        /// <summary>Whether rect <paramref name="i"/> was added as a bar
        /// rect.</summary>
        public bool IsBar(int i) => _bar[i];
        public object ModalKey;
        public System.Collections.Generic.IReadOnlyList<UnityEngine.RectInt> Rects => _rects;
        public object ScreenKey;

        /// <summary>Largest rect area accepted; a quarter of the screen once
        /// <see cref="Begin"/> has run.</summary>
        int _maxArea = 76800;

        public void Add(UnityEngine.RectInt r) => Add(r, false);
        public void Add(UnityEngine.RectInt r, bool bar)
        {
            // Drops empty rects and rects over a quarter of the screen, so full-screen backgrounds
            // never catch the cursor.
            if (r.width <= 0 || r.height <= 0 || r.width * r.height > _maxArea) return;
            // An identical rect is added only once, and keeps the bar flag of its first add.
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Equals(r)) return;
            _rects.Add(r); _bar.Add(bar);
        }

        /// <summary>
        /// Coordinates are inclusive: 10..19 makes a width of 10.
        /// </summary>
        public void AddBar(int x1, int y1, int x2, int y2) => Add(new UnityEngine.RectInt(x1, y1, x2 - x1 + 1, y2 - y1 + 1), true);

        public UnityEngine.Vector2Int? Home;

        public void Begin(int screenW, int screenH)
        {
            _rects.Clear();
            _bar.Clear();
            Home = null;
            ModalKey = null;
            ScreenKey = null;
            // Must run before each pass's adds. Otherwise rects pile up and old keys linger.
            _maxArea = screenW * screenH / 4;
        }

        /// <summary>While ModalKey is set, bar rects are not on offer.</summary>
        public bool Usable(int i) => ModalKey == null || !_bar[i];
        public void Add(int x1, int y1, int x2, int y2) => Add(new UnityEngine.RectInt(x1, y1, x2 - x1 + 1, y2 - y1 + 1));

        /// <summary>Index of the smallest rect containing the point (the deepest
        /// button under it), or -1 over empty screen.</summary>
        public int At(UnityEngine.Vector2Int p)
        {
            int best = -1, bestArea = int.MaxValue;
            for (int i = 0; i < _rects.Count; i++)
            {
                var r = _rects[i];
                if (!r.Contains(p)) continue;
                int a = r.width * r.height;
                // A strict less-than, so of two equal areas the one added first wins.
                if (a < bestArea) { bestArea = a; best = i; }
            }
            return best;
        }
    }
}
