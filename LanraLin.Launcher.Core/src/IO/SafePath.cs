namespace LanraLin.Launcher.Core.IO;

/// <summary>
/// Relative paths from manifests, patches and sources are normalized to '/' segments and never
/// allowed to leave the folder they are resolved against; every refusal throws InvalidDataException.
/// </summary>
public static class SafePath
{
    public static string NormalizeRelative(string path)
    {
        var unified = (path ?? "").Replace('\\', '/');
        // A leading separator or a drive letter makes the path absolute, whatever the host system.
        if (unified.StartsWith('/') || (unified.Length >= 2 && char.IsAsciiLetter(unified[0]) && unified[1] == ':'))
            throw new InvalidDataException("Absolute paths are not allowed: " + path);

        var segments = unified.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToList();
        if (segments.Count == 0)
            throw new InvalidDataException("Empty path.");
        if (segments.Contains(".."))
            throw new InvalidDataException("Paths cannot contain '..': " + path);
        return string.Join('/', segments);
    }

    public static string Resolve(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, NormalizeRelative(relative)));
        if (!IsInside(full, root))
            throw new InvalidDataException("The path leaves its folder: " + relative);
        return full;
    }

    public static bool IsUnderRelative(string path, string directory)
        => string.Equals(path, directory, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase);

    public static bool IsInside(string path, string root)
    {
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                     + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
