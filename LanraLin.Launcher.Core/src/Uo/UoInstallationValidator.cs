using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Uo;

public sealed record UoValidationResult(bool IsValid, IReadOnlyList<string> Missing, string? Problem)
{
    public string Describe() => IsValid
        ? "Valid Ultima Online installation."
        : Problem ?? $"Files are missing from the Ultima Online installation: {string.Join(", ", Missing)}";
}

public static class UoInstallationValidator
{
    public static UoValidationResult Validate(string directory, CompatibilityInfo compatibility,
                                              string? managedRoot = null)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return new UoValidationResult(false, Array.Empty<string>(),
                "Select the folder of an Ultima Online Classic installation.");

        // Covers both a folder nested inside the managed root and the root itself, compared
        // case-insensitively with trailing backslashes trimmed.
        if (managedRoot != null
            && (SafePath.IsInside(directory, managedRoot)
                || string.Equals(Path.GetFullPath(directory).TrimEnd('\\'),
                    Path.GetFullPath(managedRoot).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase)))
        {
            return new UoValidationResult(false, Array.Empty<string>(),
                "The Ultima Online installation must be outside the folder managed by the launcher.");
        }

        // Only files directly in the folder are listed, so required names in subfolders never
        // match.
        var present = new HashSet<string>(
            Directory.EnumerateFiles(directory).Select(Path.GetFileName)!,
            StringComparer.OrdinalIgnoreCase);

        var missing = new List<string>();
        // Each missing group is reported once with its options joined by "or", e.g. "Cliloc.enu or
        // Cliloc.FRA".
        foreach (var group in compatibility.RequiredUoFiles)
        {
            // "Cliloc.enu|Cliloc.FRA": any one of the alternatives is enough
            // (modern installers ship the client localized).
            var options = group.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!options.Any(present.Contains))
                missing.Add(string.Join(" or ", options));
        }

        // An empty RequiredUoFiles list means any existing folder outside the managed root is
        // valid.
        return new UoValidationResult(missing.Count == 0, missing, null);
    }

    /// <summary>
    /// UO directory shipped inside the package (bundled install), or null when
    /// the release still relies on locating the player's existing install.
    /// </summary>
    public static string? BundledDirectory(PackageManifest manifest, string versionDirectory)
    {
        // The bundled path goes through SafePath.Resolve relative to the version folder.
        return string.IsNullOrWhiteSpace(manifest.BundledUoDirectory)
            ? null
            : SafePath.Resolve(versionDirectory, manifest.BundledUoDirectory);
    }

    /// <summary>
    /// Where the client to connect must be validated from, plus the result:
    /// the bundled UO when the release ships one, otherwise the player's
    /// detected/saved installation.
    /// </summary>
    public static (string Directory, UoValidationResult Validation) Resolve(
        PackageManifest manifest, string versionDirectory, string? playerDirectory, string? managedRoot)
    {
        var bundled = BundledDirectory(manifest, versionDirectory);
        // Without a bundled install the player's folder is used as given; a null or blank one
        // fails validation with the selection message.
        if (bundled == null)
            return (playerDirectory!, Validate(playerDirectory!, manifest.Compatibility, managedRoot));

        // The bundled folder sits inside the launcher's own area, so it is validated without the
        // managed-root rule.
        var result = Validate(bundled, manifest.Compatibility);
        if (!result.IsValid)
            return (bundled, result with
            {
                Problem = "The Ultima Online files included with LanraLin are incomplete ("
                          + string.Join(", ", result.Missing) + "). Use Repair.",
            });
        return (bundled, result);
    }

    /// <summary>
    /// Typical UO Classic install locations, for a first-run suggestion.
    /// Detection only: nothing is written until the player confirms.
    /// </summary>
    public static IEnumerable<string> CandidateDirectories() =>
    new[]
    {
        @"C:\Games\Electronic Arts\Ultima Online Classic",
        @"C:\Program Files (x86)\Electronic Arts\Ultima Online Classic",
        @"C:\Program Files\Electronic Arts\Ultima Online Classic",
        @"C:\Program Files (x86)\EA Games\Ultima Online Classic",
    }.Where(Directory.Exists);
}
