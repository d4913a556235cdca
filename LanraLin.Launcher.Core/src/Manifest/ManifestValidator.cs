/*
 * Checks a deserialized PackageManifest and rewrites its paths in normalized form in place, so
 * later FindFile lookups see the same spelling. Validate checks the schema, the versions and each
 * file entry, then the preserved paths, then that every referenced path is present. These are the
 * client, the optional Razor and guard plugins, the bundled UO folder and the asset patches. The
 * first violation throws InvalidDataException. ValidatePolicy separately requires Razor and the
 * guard plugin.
 */
using LanraLin.Launcher.Core.IO;

namespace LanraLin.Launcher.Core.Manifest;

public static class ManifestValidator
{
    public static void Validate(PackageManifest manifest)
    {
        // Only the exact current schema is accepted; both older and newer values are rejected.
        if (manifest.Schema != PackageManifest.CurrentSchema)
            throw new InvalidDataException($"Unsupported manifest schema: {manifest.Schema}.");
        if (!SemVer.TryParse(manifest.PackageVersion, out _))
            throw new InvalidDataException("Invalid package version: " + manifest.PackageVersion);
        if (!SemVer.TryParse(manifest.MinimumLauncherVersion, out _))
            throw new InvalidDataException("Invalid minimum launcher version: " + manifest.MinimumLauncherVersion);
        if (manifest.Files.Count == 0)
            throw new InvalidDataException("The manifest contains no files.");

        // Case-insensitive, so "Client/A.dll" and "client/a.dll" count as one duplicate path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // Normalization comes before the duplicate check, so the comparison uses normalized
            // paths.
            file.Path = SafePath.NormalizeRelative(file.Path);
            if (file.Source is not null)
                file.Source = SafePath.NormalizeRelative(file.Source);
            if (!paths.Add(file.Path))
                throw new InvalidDataException("Duplicate file in the manifest: " + file.Path);
            // A size of zero is allowed; only negative sizes are rejected.
            if (file.Size < 0)
                throw new InvalidDataException("Invalid size: " + file.Path);
            if (!FileHasher.IsValidSha256(file.Sha256))
                throw new InvalidDataException("Invalid SHA-256: " + file.Path);
            // The .lanralin/ prefix is kept for launcher metadata, so package files can never
            // overwrite it.
            if (file.Path.StartsWith(".lanralin/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path reserved for launcher metadata: " + file.Path);
        }

        foreach (var preserved in manifest.Preserved)
        {
            preserved.Path = SafePath.NormalizeRelative(preserved.Path);
            preserved.UserData = SafePath.NormalizeRelative(preserved.UserData);
            // Only the first package file that IsUnderRelative places inside the preserved path is
            // reported.
            var collision = manifest.Files.FirstOrDefault(f => SafePath.IsUnderRelative(f.Path, preserved.Path));
            if (collision != null)
                throw new InvalidDataException($"The file {collision.Path} is inside the preserved path {preserved.Path}.");
        }

        // A duplicated preserved path breaks a first install (the second
        // copy has no folder to move yet), so the package must not ship it.
        var dupPreserved = manifest.Preserved.GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
                                             .FirstOrDefault(g => g.Count() > 1);
        if (dupPreserved is not null)
            throw new InvalidDataException("Ruta preservada duplicada: " + dupPreserved.Key);

        // The client must always be listed, while Razor and the guard plugin are checked only when
        // set; ValidatePolicy is what rejects them when they are missing.
        manifest.ClientExecutable = SafePath.NormalizeRelative(manifest.ClientExecutable);
        if (manifest.FindFile(manifest.ClientExecutable) is null)
            throw new InvalidDataException("The ClassicUO executable is not in the manifest.");
        if (manifest.RazorPlugin is not null)
        {
            manifest.RazorPlugin = SafePath.NormalizeRelative(manifest.RazorPlugin);
            if (manifest.FindFile(manifest.RazorPlugin) is null)
                throw new InvalidDataException("The Razor plugin is not in the manifest.");
        }
        if (manifest.GuardPlugin is not null)
        {
            manifest.GuardPlugin = SafePath.NormalizeRelative(manifest.GuardPlugin);
            // Both the plugin DLL and the guard.key that GuardKeyPath derives from it must be
            // listed.
            if (manifest.FindFile(manifest.GuardPlugin) is null
                || manifest.FindFile(GuardKeyPath(manifest.GuardPlugin)) is null)
                throw new InvalidDataException("The official client plugin or its guard.key is not in the manifest.");
        }
        if (manifest.BundledUoDirectory is not null)
        {
            manifest.BundledUoDirectory = SafePath.NormalizeRelative(manifest.BundledUoDirectory);
            // The bundled UO folder must contain at least one listed file.
            if (!manifest.Files.Any(f => SafePath.IsUnderRelative(f.Path, manifest.BundledUoDirectory)))
                throw new InvalidDataException("The bundled UO folder has no files in the manifest: " + manifest.BundledUoDirectory);
        }
        for (var i = 0; i < manifest.AssetPatches.Count; i++)
        {
            // Asset patches are plain strings, so they are normalized by index in the list.
            manifest.AssetPatches[i] = SafePath.NormalizeRelative(manifest.AssetPatches[i]);
            if (manifest.FindFile(manifest.AssetPatches[i]) is null)
                throw new InvalidDataException("The asset patch is not in the manifest: " + manifest.AssetPatches[i]);
        }
    }

    /// <summary>Path of the client's guard.key: next to the plugin DLL.</summary>
    public static string GuardKeyPath(string guardPlugin) =>
        (guardPlugin.Contains('/') ? guardPlugin[..guardPlugin.LastIndexOf('/')] + "/" : "") + "guard.key";

    /// <summary>
    /// Uses IsNullOrWhiteSpace, so a blank plugin path fails here even though Validate, which
    /// checks only for null, lets it through.
    /// </summary>
    public static void ValidatePolicy(PackageManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.RazorPlugin))
            throw new InvalidDataException("The LanraLin package must include Razor CE.");
        // The official client plugin is as mandatory as Razor in this
        // distribution.
        if (string.IsNullOrWhiteSpace(manifest.GuardPlugin))
            throw new InvalidDataException("The LanraLin package must include the official client plugin.");
    }
}
