using UnityEngine;

namespace OpenAT.View.UI.Menus
{
    /// <summary>
    /// Placeholder for boxes that own no game logic — the info-screens you walk
    /// through items to reach. A left-click closes it.
    /// </summary>
    public sealed class StubMenu : PopupMenu
    {
        readonly int _type;
        readonly string _lib, _bmp;
        readonly Vector2Int _size;
        readonly string _spec;

        public StubMenu(int type, string lib, string bmp, Vector2Int size, string specSection)
        {
            _type = type; _lib = lib; _bmp = bmp; _size = size; _spec = specSection;
        }

        public override int Type => _type;
        public override Vector2Int Size => _size;
        /// <summary>
        /// A null library gives a null background; the bitmap name is ignored in that case.
        /// </summary>
        public override Texture Background => _lib == null ? null : Assets.Texture(_lib, _bmp);
        /// <summary>
        /// Only a left click closes the box; right-click behaviour comes from the base class.
        /// </summary>
        public override void Update(InputState input, Vector2Int l) { if (input.LeftDown) Close(); }
        /// <summary>Only the background; a box without one draws nothing.</summary>
        public override void Draw(Render.Screen2D s, int x, int y, Vector2Int l) { if (Background != null) s.Draw(Background, x, y); }
    }
}
