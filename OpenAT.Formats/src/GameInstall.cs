using System;
using System.IO;

namespace OpenAT.Formats;

/// <summary>
/// Access to the files of a game install by their path relative to the
/// install folder ("data/city.csv", "gli/glbrick0.gli"). The install comes
/// from a Windows machine, so each part of the path is matched without regard
/// to case ("DATA/CITY.CSV" is found as well).
/// </summary>
public sealed class GameInstall
{
    readonly string _root;

    public GameInstall(string root)
    {
        _root = Path.GetFullPath(root);
    }

    /// <summary>Full path of the file, or null when the install has no such file.</summary>
    public string? Find(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return null;
        string dir = _root;
        string[] parts = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            bool last = i == parts.Length - 1;
            string exact = Path.Combine(dir, parts[i]);
            if (last ? File.Exists(exact) : Directory.Exists(exact))
            {
                dir = exact;
                continue;
            }
            if (!Directory.Exists(dir))
                return null;
            string? match = null;
            var entries = last ? Directory.EnumerateFiles(dir) : Directory.EnumerateDirectories(dir);
            foreach (string e in entries)
            {
                if (string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase))
                {
                    match = e;
                    break;
                }
            }
            if (match == null)
                return null;
            dir = match;
        }
        return parts.Length > 0 ? dir : null;
    }

    public bool Exists(string relativePath) => Find(relativePath) != null;

    public byte[] ReadAllBytes(string relativePath)
    {
        string? path = Find(relativePath);
        if (path == null)
            throw new FileNotFoundException("Not in the install: " + relativePath, Path.Combine(_root, relativePath));
        return File.ReadAllBytes(path);
    }
}
