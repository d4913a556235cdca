/*
 * Checks that the current installed version is complete and turns it into a ready ClassicUO launch
 * without changing the client binary. PrepareAsync reads the install state and manifest from the
 * InstallEngine, then checks the UO data folder, the client, Razor, and the guard plugin with its
 * key. It then has AssetPatchApplier prepare custom assets and writes a settings JSON for the
 * profile. The returned LaunchPreparation is what Start runs. In a dry run, user data and settings
 * are not written, and dryRun is passed on to the asset step.
 */
using System.Diagnostics;
using LanraLin.Launcher.Core.Assets;
using LanraLin.Launcher.Core.ClassicUO;
using LanraLin.Launcher.Core.Config;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Manifest;
using LanraLin.Launcher.Core.Uo;

namespace LanraLin.Launcher.Core.Launch;

/// <summary>Everything needed to start ClassicUO.</summary>
public sealed class LaunchPreparation
{
    public required string Version { get; init; }
    public required string ClientExecutable { get; init; }
    public required string WorkingDirectory { get; init; }
    public required string SettingsPath { get; init; }
    /// <summary>
    /// Always two entries: "-settings" and the settings path relative to WorkingDirectory, in
    /// ASCII.
    /// </summary>
    public required IReadOnlyList<string> Arguments { get; init; }
    /// <summary>Razor is mandatory in this distribution (there is no vanilla mode): always loaded.</summary>
    public required bool RazorLoaded { get; init; }
    public required AssetPrepareResult Assets { get; init; }
    /// <summary>Simulation: don't write the settings; the caller doesn't execute.</summary>
    public bool DryRun { get; init; }

    /// <summary>
    /// For example, DryRun true, Version "1.2.0" and RazorLoaded true give "[Simulation] ClassicUO
    /// 1.2.0 with Razor; assets: " followed by the asset result's own description.
    /// </summary>
    public string Describe() => $"{(DryRun ? "[Simulation] " : "")}ClassicUO {Version} {(RazorLoaded ? "with" : "without")} Razor; assets: {Assets.Describe()}";
}

/// <summary>
/// Prepares and starts ClassicUO over an installed version without touching
/// the ClassicUO binary: there are only settings, arguments and runtime files here.
/// </summary>
public sealed class GameLauncher
{
    /// <summary>
    /// Both the per-profile settings files and the Profiles folder live under this folder inside
    /// the layout's user data path.
    /// </summary>
    public const string SettingsFolder = "classicuo";
    /// <summary>
    /// Supplies the layout, the install state and the installed manifest that PrepareAsync reads.
    /// </summary>
    private readonly InstallEngine _engine;
    private readonly ILauncherLog _log;

    public GameLauncher(InstallEngine engine, ILauncherLog log)
    {
        _engine = engine;
        _log = log;
    }

    public async Task<LaunchPreparation> PrepareAsync(LauncherConfig config, bool dryRun = false,
        IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The config is validated before any state or file is read.
        config.Validate();
        var layout = _engine.Layout;
        var state = _engine.LoadState();
        // A null manifest for the current version means nothing is installed, and it becomes a
        // message the user can act on.
        var manifest = _engine.LoadInstalledManifest(state.CurrentVersion)
                       ?? throw new InvalidOperationException("LanraLin is not installed yet. Press Install / update.");
        var versionDir = layout.VersionDirectory(state.CurrentVersion);

        // A version installed before the official client plugin became
        // mandatory cannot be launched.
        if (string.IsNullOrEmpty(manifest.RazorPlugin) || string.IsNullOrEmpty(manifest.GuardPlugin))
            throw new InvalidOperationException(
                "The installed version (" + state.CurrentVersion + ") predates the mandatory official client and Dragon does not accept it. Press Install / update.");

        // Resolve gets the manifest, the version folder, the configured UO folder and the layout
        // root, and returns both the folder to use and a result; an invalid result aborts with its
        // own description.
        var (uoDirectory, uo) = UoInstallationValidator.Resolve(
            manifest, versionDir, config.UoDirectory, layout.Root);
        if (!uo.IsValid) throw new InvalidOperationException(uo.Describe());

        // The client and Razor are checked by length against their manifest entries only; the
        // null-forgiving ! relies on these paths being listed, which ManifestValidator.Validate
        // requires.
        var clientExe = SafePath.Resolve(versionDir, manifest.ClientExecutable);
        var clientFile = manifest.FindFile(manifest.ClientExecutable)!;
        if (!File.Exists(clientExe) || new FileInfo(clientExe).Length != clientFile.Size)
            throw new InvalidOperationException("ClassicUO is missing or damaged. Use Verify / Repair.");
        var razorPath = SafePath.Resolve(versionDir, manifest.RazorPlugin!);
        var razorFile = manifest.FindFile(manifest.RazorPlugin!)!;
        if (!File.Exists(razorPath) || new FileInfo(razorPath).Length != razorFile.Size)
            throw new InvalidOperationException("Razor is missing or damaged in the installation. Use Repair.");

        // Unlike the client and Razor, the guard plugin and its key get a full size and SHA-256
        // check, and any result other than Ok aborts.
        var guardPath = SafePath.Resolve(versionDir, manifest.GuardPlugin!);
        // The key sits in the plugin's folder, e.g. "client/Data/Plugins/Guard/Guard.dll" gives
        // "client/Data/Plugins/Guard/guard.key".
        var guardKeyRelative = ManifestValidator.GuardKeyPath(manifest.GuardPlugin!);
        foreach (var rel in new[] { manifest.GuardPlugin!, guardKeyRelative })
        {
            var f = manifest.FindFile(rel)!;
            if (await FileHasher.CheckAsync(SafePath.Resolve(versionDir, rel), f.Size, f.Sha256, cancellationToken)
                != FileCheck.Ok)
                throw new InvalidOperationException("The LanraLin official client component is missing or damaged. Use Repair.");
        }

        if (!dryRun)
            _engine.PrepareUserDataForLaunch(manifest, versionDir);

        // The asset step also gets dryRun and progress; the error lists the Detail of every group
        // that is Required but not Usable.
        var assetResult = await new AssetPatchApplier(layout, _log).PrepareAsync(
            manifest, versionDir, uoDirectory, state, dryRun, progress, cancellationToken);
        if (assetResult.RequiredUnavailable)
            throw new InvalidOperationException("The LanraLin custom assets cannot be prepared with this Ultima Online installation: " +
                string.Join("; ", assetResult.Groups.Where(g => g.Group.Required && !g.Usable).Select(g => g.Detail)));

        // For example, profile "Main" maps to "classicuo/settings-Main.json" under user data, so
        // each profile name has its own settings file.
        var settingsPath = layout.UserDataPath(SettingsFolder + "/settings-" + config.ProfileName + ".json");
        var profilesPath = layout.UserDataPath(SettingsFolder + "/Profiles");

        // The settings path is relative to the client folder; the plugin
        // paths are relative to its Data/Plugins folder.
        var clientDir = Path.GetDirectoryName(clientExe)!;
        // ClassicUO receives the settings path relative to its own folder, so it must be relative
        // and ASCII; ToAsciiRelative throws otherwise.
        var settingsRelative = ToAsciiRelative(clientDir, settingsPath);
        var pluginsDir = Path.Combine(clientDir, "Data", "Plugins");
        // The guard plugin comes before Razor, and this array goes to the settings writer in this
        // order.
        var plugins = new[]
        {
            ToAsciiRelative(pluginsDir, guardPath),
            ToAsciiRelative(pluginsDir, razorPath)
        };

        if (!dryRun)
        {
            // The Profiles folder is created before the settings that point at it are written.
            Directory.CreateDirectory(profilesPath);
            ClassicUOSettingsWriter.Write(settingsPath, new ClassicUOSettingsOptions
            {
                ServerHost = config.ServerHost,
                ServerPort = config.ServerPort,
                UoDirectory = uoDirectory,
                ClientVersion = manifest.Compatibility.ClientVersion,
                ProfilesPath = profilesPath,
                FilesOverridePath = assetResult.FilesOverridePath,
                Plugins = plugins,
                MapsLayouts = manifest.Compatibility.MapsLayouts
            });
        }

        // RazorLoaded is always true because PrepareAsync has already thrown if Razor is absent or
        // the wrong size.
        var prep = new LaunchPreparation
        {
            Version = state.CurrentVersion,
            ClientExecutable = clientExe,
            WorkingDirectory = clientDir,
            SettingsPath = settingsPath,
            Arguments = ["-settings", settingsRelative],
            RazorLoaded = true,
            Assets = assetResult,
            DryRun = dryRun
        };
        _log.Info($"Prepared: {prep.Describe()} → {config.ServerHost}:{config.ServerPort}, profile {config.ProfileName}");
        return prep;
    }

    /// <summary>
    /// Path of <paramref name="target"/> relative to <paramref name="fromDirectory"/>,
    /// ASCII only; throws when it cannot be built (for example on another drive).
    /// </summary>
    internal static string ToAsciiRelative(string fromDirectory, string target)
    {
        var relative = Path.GetRelativePath(fromDirectory, target);
        if (Path.IsPathRooted(relative) || relative.Any(c => c > 127))
            throw new InvalidOperationException(
                "Could not build a relative ASCII path for ClassicUO (is the installation on another drive?).");
        return relative;
    }

    public Process Start(LaunchPreparation preparation)
    {
        // A dry run never wrote the settings file, so its preparation is refused here.
        if (preparation.DryRun) throw new InvalidOperationException("A preparation made in simulation mode cannot be launched.");
        var startInfo = new ProcessStartInfo(preparation.ClientExecutable)
        {
            WorkingDirectory = preparation.WorkingDirectory,
            UseShellExecute = true
        };
        // Each argument is added on its own, so a settings path with spaces stays a single
        // argument.
        foreach (var argument in preparation.Arguments) startInfo.ArgumentList.Add(argument);
        // Process.Start can return null, and that is turned into an error.
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start ClassicUO.");
        _log.Info($"ClassicUO started (PID {process.Id}).");
        return process;
    }
}
