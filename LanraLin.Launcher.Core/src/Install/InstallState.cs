using System.Text.Json;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Install;

public enum UserDataMode
{
    Junctions,
    Copy
}

/// <summary>A file whose hash was checked, remembered until its size or last-write time changes.</summary>
public sealed record VerifiedFile(long Size, DateTime LastWriteUtc, string Sha256);

/// <summary>Launcher state kept in <c>launcher/state.json</c>.</summary>
public sealed class InstallState
{
    public string? CurrentVersion { get; set; }
    public string? PreviousVersion { get; set; }
    public List<string> History { get; set; } = [];
    public UserDataMode? UserDataMode { get; set; }
    /// <summary>Full path → verification of an original UO file or a rebuilt asset.</summary>
    public Dictionary<string, VerifiedFile> VerifiedAssets { get; set; } = new();

    public static InstallState Load(InstallLayout layout)
        => File.Exists(layout.StateFile)
            ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(layout.StateFile), PackageManifest.JsonOptions) ?? new()
            : new();

    public void Save(InstallLayout layout)
        => FileSystemOps.WriteAllTextAtomic(layout.StateFile, JsonSerializer.Serialize(this, PackageManifest.JsonOptions));
}
