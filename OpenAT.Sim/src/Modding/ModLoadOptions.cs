using System;
using System.Collections.Generic;
using System.IO;

namespace OpenAT.Sim.Modding
{
    /// <summary>Where ModLoader looks for mods and what it loads.</summary>
    public sealed class ModLoadOptions
    {
        /// <summary>The folder name mods are dropped into, below each standard root.</summary>
        public const string FolderName = "Mods";

        /// <summary>Folders to search, in order; each holds mod folders (or is a mod itself).</summary>
        public readonly List<string> Roots = new List<string>();
        /// <summary>Ids of mods not to load (case-insensitive).</summary>
        public readonly HashSet<string> Disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Whether code mods (.dll) are loaded; off loads data mods only.</summary>
        public bool LoadCode = true;
        public Action<string> Log;

        /// <summary>
        /// The standard roots: the Mods folder beside the game and the one in the player's data
        /// folder. A null or empty folder is left out.
        /// </summary>
        public static ModLoadOptions Standard(string gameFolder, string userFolder)
        {
            var o = new ModLoadOptions();
            if (!string.IsNullOrEmpty(gameFolder)) o.Roots.Add(Path.Combine(gameFolder, FolderName));
            if (!string.IsNullOrEmpty(userFolder)) o.Roots.Add(Path.Combine(userFolder, FolderName));
            return o;
        }
    }
}
