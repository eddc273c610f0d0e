using System;
using System.Collections.Generic;
using System.IO;
using OpenAT.Sim.Data;

namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The player's own plane designs, one .pln-layout file each ("data.plane", "data1.plane"…)
    /// in the design folder, checked against a catalog. Files go in the order of their number.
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
        public List<(string File, PlaneDesign Design)> Buildable()
        {
            var list = new List<(string File, PlaneDesign Design)>();
            foreach (string file in Files())
                if (Load(file) is PlaneDesign d && d.IsBuildable(Catalog))
                    list.Add((file, d));
            return list;
        }

        /// <summary>The design in the file, or null when it cannot be read.</summary>
        public PlaneDesign Load(string file)
        {
            try { return PlaneDesign.ReadPln(File.ReadAllBytes(Path.Combine(Directory, file))); }
            catch (Exception) { return null; }
        }

        public void Save(string file, PlaneDesign design)
        {
            EnsureDirectory();
            File.WriteAllBytes(Path.Combine(Directory, file), design.WritePln());
        }

        public void Delete(string file)
        {
            if (Exists(file)) File.Delete(Path.Combine(Directory, file));
        }

        /// <summary>A file name no design uses yet, or null.</summary>
        public string NewFileName()
        {
            for (int n = 1; n < 1000; n++)
                if (!Exists(Prefix + n + Extension)) return Prefix + n + Extension;
            return null;
        }

        /// <summary>The design file <paramref name="step"/> places after <paramref name="file"/>, or null.</summary>
        public string Next(string file, int step)
        {
            List<string> files = Files();
            int at = files.IndexOf(file);
            if (at < 0)
            {
                // A file not (or no longer) there counts from where it would stand.
                at = files.FindIndex(f => Compare(f, file) > 0);
                if (at < 0) at = files.Count;
                if (step > 0) at--;
            }
            at += step;
            return at >= 0 && at < files.Count ? files[at] : null;
        }

        private const string Prefix = "data", Extension = ".plane";

        /// <summary>The design files in the folder, by number, then name.</summary>
        private List<string> Files()
        {
            var files = new List<string>();
            if (System.IO.Directory.Exists(Directory))
                foreach (string path in System.IO.Directory.GetFiles(Directory, "*" + Extension))
                    files.Add(Path.GetFileName(path));
            files.Sort(Compare);
            return files;
        }

        private static int Compare(string a, string b)
        {
            long.TryParse(NumberPart(a), out long na);
            long.TryParse(NumberPart(b), out long nb);
            return na != nb ? na.CompareTo(nb) : string.CompareOrdinal(a, b);
        }
    }
}
