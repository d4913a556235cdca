using LanraLin.Launcher.Core.IO;

namespace LanraLin.Launcher.Core.Install;

/// <summary>
/// Maps the public <c>%LOCALAPPDATA%\LanraLin</c> layout to real paths:
/// immutable client versions, a shared asset cache,
/// preserved user data, staging, logs, launcher state and an install lock.
/// </summary>
public sealed class InstallLayout
{
    public InstallLayout(string root)
    {
        // Root is made absolute once here, so every derived path stays stable even if the working
        // directory changes later.
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string Versions => Path.Combine(Root, "versions");
    public string Assets => Path.Combine(Root, "assets");
    public string UserData => Path.Combine(Root, "userdata");
    public string Staging => Path.Combine(Root, "staging");
    public string LauncherDirectory => Path.Combine(Root, "launcher");
    public string Logs => Path.Combine(LauncherDirectory, "logs");
    public string StateFile => Path.Combine(LauncherDirectory, "state.json");
    public string ConfigFile => Path.Combine(LauncherDirectory, "config.json");
    public string LockFile => Path.Combine(LauncherDirectory, "install.lock");

    /// <summary>Default install location.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraLin");

    public string VersionDirectory(string version)
    {
        var normalized = SafePath.NormalizeRelative(version);
        // A version must be one path segment; a value with a separator could point outside the
        // versions folder.
        if (normalized.Contains('/'))
        {
            throw new InvalidDataException("Invalid version.");
        }

        return Path.Combine(Versions, normalized);
    }

    public string InstalledManifestPath(string version) => Path.Combine(VersionDirectory(version), ".lanralin", "manifest.json");

    /// <summary>
    /// Shared store behind a preserved relative path; the store survives
    /// version upgrades.
    /// </summary>
    public string UserDataPath(string relative) => SafePath.Resolve(UserData, relative);

    public void EnsureBaseDirectories()
    {
        Directory.CreateDirectory(Versions);
        Directory.CreateDirectory(Assets);
        Directory.CreateDirectory(UserData);
        Directory.CreateDirectory(Staging);
        Directory.CreateDirectory(Logs);
    }
}
