namespace AldeRex.Core.Safety;

/// <summary>File names and paths built from names found on a damaged disk, kept safe to write.</summary>
public static class PathSafety
{
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    /// <summary>A name that Windows and Linux both accept: no separators, wildcards or control
    /// characters, no trailing dots or spaces, no device name. Null for an empty name.</summary>
    public static string? SanitizeFileName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var chars = name.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        var s = new string(chars).TrimEnd('.', ' ');
        if (s.Length == 0) return "_";
        if (Reserved.Contains(Path.GetFileNameWithoutExtension(s))) s = "_" + s;
        return s;
    }

    /// <summary>Joins the parts under root as sanitised names, so that "..", rooted parts or
    /// separators inside a part never lead out of root.</summary>
    public static string SafeCombine(string root, params string[] parts)
    {
        var path = Path.GetFullPath(root);
        foreach (var part in parts)
        {
            var name = SanitizeFileName(part);
            if (name is null || name == "." || name == "..") continue;
            path = Path.Combine(path, name);
        }
        return path;
    }

    /// <summary>The path itself when nothing is there yet, else "name (2).ext", "name (3).ext"…</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
