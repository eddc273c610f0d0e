using System.Collections.Generic;
using System.IO;
using OpenAT.Sim.Data;

namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The player's own plane designs, one file each in the design folder, checked against a
    /// catalog. Declared here for the designer rooms; reading and writing the design files is
    /// still to come, so the library holds no designs yet.
    /// </summary>
    public sealed class PlaneDesignLibrary
    {
        public readonly string Directory;
        public readonly PlaneDesignCatalog Catalog;

        public PlaneDesignLibrary(string directory, PlaneDesignCatalog catalog)
        {
            Directory = directory;
            Catalog = catalog;
        }

        /// <summary>The digits in a design file's name ("data3.plane" gives "3"), empty when none.</summary>
        public static string NumberPart(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file ?? "");
            var digits = new System.Text.StringBuilder();
            foreach (char c in name) if (char.IsDigit(c)) digits.Append(c);
            return digits.ToString();
        }

        public void EnsureDirectory() => System.IO.Directory.CreateDirectory(Directory);

        public bool Exists(string file) => File.Exists(Path.Combine(Directory, file));

        /// <summary>The designs that can be built, with their file names.</summary>
        public List<(string File, PlaneDesign Design)> Buildable() => new List<(string File, PlaneDesign Design)>();

        /// <summary>The design in the file, or null when it cannot be read.</summary>
        public PlaneDesign Load(string file) => null;

        public void Save(string file, PlaneDesign design) { }

        public void Delete(string file) { }

        /// <summary>A file name no design uses yet, or null.</summary>
        public string NewFileName() => null;

        /// <summary>The design file <paramref name="step"/> places after <paramref name="file"/>, or null.</summary>
        public string Next(string file, int step) => null;
    }
}
