/*
 * Asks for an install folder through Unity's immediate-mode GUI instead of the screen's own Draw.
 * OnEnter creates a host object whose Gui component keeps a reference back to the screen and edits
 * its path and error fields on every OnGUI call, and OnExit destroys that host. The button hands
 * the trimmed path to the app, and a rejected path leaves an error line on show.
 */
using UnityEngine;
using OpenAT.View.Render;
using OpenAT.View.UI;

namespace OpenAT.View.Screens
{
    /// <summary>
    /// Asks for the folder of the user's own Airline Tycoon Deluxe installation, the one
    /// that holds At.exe, <c>gli/</c> and <c>room/</c>.
    /// </summary>
    public sealed class InstallPromptScreen : GameScreen
    {
        /// <summary>
        /// Starting text for the field, which the user edits in place.
        /// </summary>
        string _path = @"C:\Program Files (x86)\GOG Galaxy\Games\Airline Tycoon Deluxe";
        string _error;
        GameObject _host;

        public override void OnEnter()
        {
            _host = new GameObject("InstallPrompt");
            _host.AddComponent<Gui>().Owner = this;
        }

        public override void OnExit()
        {
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
        }

        public override void Draw(Screen2D s)
        {
            // IMGUI draws the whole screen in OnGUI, after everything else this frame.
        }

        sealed class Gui : MonoBehaviour
        {
            public InstallPromptScreen Owner;

            void OnGUI()
            {
                // The layout is built for a 540-pixel-high screen and only scales up: at 1080 rows
                // the scale is 2, and the area width becomes Screen.width / 2 - 80 in scaled
                // units.
                float scale = Mathf.Max(1f, UnityEngine.Screen.height / 540f);
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                GUILayout.BeginArea(new Rect(40, 40, UnityEngine.Screen.width / scale - 80, 300));
                GUILayout.Label("OpenAT needs the files of your own copy of Airline Tycoon Deluxe.");
                GUILayout.Label("Enter the folder that contains At.exe, gli/ and room/:");
                Owner._path = GUILayout.TextField(Owner._path);
                if (GUILayout.Button("Use this folder", GUILayout.Width(200)))
                {
                    // Whitespace is trimmed first and then surrounding quotes, so a quoted pasted
                    // path arrives without them.
                    if (!Owner.App.TryUseInstall(Owner._path.Trim().Trim('"')))
                    {
                        Owner._error = "That folder does not look like an Airline Tycoon Deluxe installation.";
                    }
                }
                if (Owner._error != null)
                {
                    GUILayout.Label(Owner._error);
                }
                GUILayout.EndArea();
            }
        }
    }
}
