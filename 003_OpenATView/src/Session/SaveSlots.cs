using OpenAT.View.Boot;
using OpenAT.View.UI;
using UnityEngine;

namespace OpenAT.View.Session
{
    /// <summary>What the load page shows of a save slot without loading it.</summary>
    public sealed class SaveHeader
    {
        /// <summary>The title the player gave the save.</summary>
        public string Name;
    }

    /// <summary>
    /// The save slots 0 to 11 (11 is the autosave). Declared here for the screens that use
    /// them; writing and reading the slots is still to come, so no slot holds a save yet and
    /// Save and Load report failure.
    /// </summary>
    public static class SaveSlots
    {
        /// <summary>The hall camera of the save just loaded, for the first hall screen shown.</summary>
        public static Vector2Int? PendingCamera;

        /// <summary>The hall screen that a load replaced; the saved camera is not put on it.</summary>
        public static GameScreen ReplacedHall;

        public static bool Save(GameApp app, int slot, string name) => false;

        public static bool Load(GameApp app, int slot) => false;

        /// <summary>The slot's header, or null for an empty slot.</summary>
        public static SaveHeader Header(int slot) => null;

        /// <summary>The tooltip text of a slot on the load page.</summary>
        public static string InfoText(GameAssets assets, SaveHeader header) => header?.Name;

        /// <summary>A character can go into a save title when the board can show it.</summary>
        public static bool IsAllowedNameChar(char c) => KlackerBoard.Glyphs.IndexOf(c) >= 0;
    }
}
