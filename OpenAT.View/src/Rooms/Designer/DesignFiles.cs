using System;
using System.IO;
using OpenAT.Sim.Data;
using OpenAT.View.Boot;


namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The player's own design folder and the catalogue a design is made and
    /// checked against.
    /// </summary>
    public static class DesignFiles
    {
        /// <summary>The folder under the persistent data path.</summary>
        public const string Folder = "myplanes";

        /// <summary>
        /// A non-empty OPENAT_DESIGN_DIR overrides the folder; an empty value falls back to the
        /// persistent path.
        /// </summary>
        public static string Directory =>
            Environment.GetEnvironmentVariable("OPENAT_DESIGN_DIR")
            is { Length: > 0 } d ? d : Path.Combine(UnityEngine.Application.persistentDataPath, Folder);

        /// <summary>
        /// The running game's catalogue, then the data directory's, then the
        /// stock one.
        /// </summary>
        public static PlaneDesignCatalog Catalog(GameApp app)
            => app.Session?.World.DesignCatalog
               ?? app.Assets.GameData.DesignCatalog
               ?? PlaneDesignCatalog.CreateDefault();

        /// <summary>
        /// A new library is created on every call and reads the folder against the current
        /// catalogue.
        /// </summary>
        public static PlaneDesignLibrary Library(GameApp app)
            => new PlaneDesignLibrary(Directory, Catalog(app));
    }
}
