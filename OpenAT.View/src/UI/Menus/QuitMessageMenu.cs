/*
 * Full-screen exit box drawn at the top-left corner that ends the application on a left-button
 * press or a right-click.
 */
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.UI.Menus
{
    /// <summary>
    /// MEN_QuitMessage.cs — exactly 640×480, pinned to the top left corner.
    /// Any left- or right-click quits.
    /// </summary>
    public sealed class QuitMessageMenu : PopupMenu
    {
        public override int Type => MenuIds.QuitMessage;
        public override Vector2Int Size => new Vector2Int(640, 480);
        public override Vector2Int? FixedPos => Vector2Int.zero;
        public override Texture Background => Assets.Texture("gli/exitmenu.gli", "EXITMENU");

        public override void Update(InputState input, Vector2Int l)
        {
            // Only the button press is checked, not the position, so a click anywhere on the box
            // quits.
            if (input.LeftDown) Quit();
        }

        public override void OnRightClick() => Quit();

        /// <summary>
        /// Application.Quit is ignored in the Unity editor, so there the box stays open.
        /// </summary>
        static void Quit() => UnityEngine.Application.Quit();

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
        }
    }
}
