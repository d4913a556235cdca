using System.Text.Json.Nodes;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.ClassicUO;

public sealed class ClassicUOSettingsOptions
{
    public required string ServerHost { get; init; }
    public required int ServerPort { get; init; }
    public required string UoDirectory { get; init; }
    public required string ClientVersion { get; init; }
    public required string ProfilesPath { get; init; }
    /// <summary>Override file of the rebuilt assets; null removes the setting.</summary>
    public string? FilesOverridePath { get; init; }
    /// <summary>Paths relative to the client's Data/Plugins folder, in load order.</summary>
    public required IReadOnlyList<string> Plugins { get; init; }
    public required string MapsLayouts { get; init; }
}

/// <summary>
/// Writes ClassicUO's own settings.json. The client saves the player's preferences into the same
/// file, so the keys of an existing file are kept and only the launcher's are set.
/// </summary>
public static class ClassicUOSettingsWriter
{
    public static void Write(string path, ClassicUOSettingsOptions options)
    {
        var settings = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [] : [];
        settings["ip"] = options.ServerHost;
        settings["port"] = options.ServerPort;
        settings["ultimaonlinedirectory"] = options.UoDirectory;
        settings["clientversion"] = options.ClientVersion;
        settings["profilespath"] = options.ProfilesPath;
        settings["plugins"] = new JsonArray(options.Plugins.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
        settings["maps_layouts"] = options.MapsLayouts;
        if (options.FilesOverridePath is null) settings.Remove("files_override");
        else settings["files_override"] = options.FilesOverridePath;
        FileSystemOps.WriteAllTextAtomic(path, settings.ToJsonString(PackageManifest.JsonOptions));
    }
}
