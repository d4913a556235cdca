/*
 * Holds the launcher's settings, read from and written to config.json with the manifest's JSON
 * options. A missing file or a file holding JSON null gives the defaults, while malformed JSON
 * makes the serializer throw. Load and Save do not check values; Validate is a separate call that
 * refuses an empty host, a port outside range or an unsafe profile name. ResolvePackageSource
 * turns the stored source into either an http(s) URL or an absolute folder.
 */
using System.Text.Json;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Config;

/// <summary>Launcher settings in <c>launcher/config.json</c>; the player may edit the file by hand.</summary>
public sealed class LauncherConfig
{
    public string ServerHost { get; set; } = "localhost";
    public int ServerPort { get; set; } = 2593;
    public string? UoDirectory { get; set; }
    public string ProfileName { get; set; } = "default";
    /// <summary>An http(s) URL or a folder; a relative folder lies beside the launcher.</summary>
    public string PackageSource { get; set; } = "package";
    /// <summary>Null means <see cref="Update.LauncherSelfUpdater.DefaultReleaseUrl"/>.</summary>
    public string? LauncherUpdateUrl { get; set; }

    public static LauncherConfig Load(InstallLayout layout)
        => File.Exists(layout.ConfigFile)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(layout.ConfigFile), PackageManifest.JsonOptions) ?? new()
            : new();

    public void Save(InstallLayout layout)
        => FileSystemOps.WriteAllTextAtomic(layout.ConfigFile, JsonSerializer.Serialize(this, PackageManifest.JsonOptions));

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ServerHost))
            throw new InvalidDataException("The setting serverHost cannot be empty.");
        // Zero and negative ports are refused as well, and the message carries the current value.
        if (ServerPort is < 1 or > 65535)
            throw new InvalidDataException($"The setting serverPort must be between 1 and 65535 (it is {ServerPort}).");
        // The profile name becomes part of the ClassicUO settings file name.
        if (string.IsNullOrEmpty(ProfileName) || ProfileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new InvalidDataException("The setting profileName may only contain letters, digits, '-' and '_'.");
    }

    public string ResolvePackageSource(string baseDirectory)
    {
        // Only an absolute URI with the http or https scheme passes through unchanged; any other
        // text is treated as a folder path.
        if (Uri.TryCreate(PackageSource, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return PackageSource;
        // A rooted path is kept as given; anything else is joined to baseDirectory and normalized,
        // so "package" with base /opt/launcher becomes /opt/launcher/package.
        return Path.IsPathRooted(PackageSource) ? PackageSource : Path.GetFullPath(Path.Combine(baseDirectory, PackageSource));
    }
}
