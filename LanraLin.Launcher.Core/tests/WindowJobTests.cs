/*
 * Each test plays one window action through the core: showing the installed versions, Play,
 * Verify, Repair, choosing a UO folder, and launcher self-update. Play and Verify follow the same
 * order: read the installed state, ask PackageUpdatePolicy whether the source's version needs an
 * install, install if so, then continue. Every test builds its own Sandbox, so no state carries
 * over between tests.
 */
using LanraLin.Launcher.Core.Config;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Launch;
using LanraLin.Launcher.Core.Sources;
using LanraLin.Launcher.Core.Uo;
using LanraLin.Launcher.Core.Update;

namespace LanraLin.Launcher.Core.Tests;

/// <summary>The window's jobs, through the core calls that its handlers make.</summary>
public class WindowJobTests
{
    [Fact]
    public async Task Start_ShowsNothingInstalled_ThenThePackageComponentAndClientVersions()
    {
        using var box = new Sandbox();
        box.Layout.EnsureBaseDirectories();
        // With no saved config, Load yields defaults, and PackageSource is "package".
        var config = LauncherConfig.Load(box.Layout);
        // Before any install, the current version from the state yields no installed manifest.
        Assert.Null(box.Engine.LoadInstalledManifest(box.Engine.LoadState().CurrentVersion));
        Assert.Equal("package", config.PackageSource);

        await box.InstallAsync("1.0.0");
        var state = box.Engine.LoadState();
        var manifest = box.Engine.LoadInstalledManifest(state.CurrentVersion)!;
        Assert.Equal("1.0.0", state.CurrentVersion);
        Assert.Equal(("4.0.0", "abcdef0123"), (manifest.Components["classicuo"].Version, manifest.Components["classicuo"].Revision));
        // Sandbox.Package never sets ClientVersion, so this value comes from the manifest code
        // rather than from the test package.
        Assert.Equal("7.0.96.10", manifest.Compatibility.ClientVersion);
        Assert.True(UoInstallationValidator.Validate(box.Uo, manifest.Compatibility, box.Layout.Root).IsValid);
    }

    [Fact]
    public async Task Play_UpdatesFirstWhenTheSourceIsNewer_ThenPreparesAndStartsTheClient()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        var source = new LocalDirectorySource(box.Package("1.1.0"));

        // The Play flow reads the remote manifest first and installs only when RequiresInstall
        // says the source is newer.
        var remote = await box.Engine.LoadRemoteManifestAsync(source);
        Assert.True(PackageUpdatePolicy.RequiresInstall(box.Engine.LoadState().CurrentVersion, remote.PackageVersion));
        await box.Engine.InstallAsync(source, new OperationOptions());

        var launcher = new GameLauncher(box.Engine, box.Log);
        var prepared = await launcher.PrepareAsync(new LauncherConfig { UoDirectory = box.Uo });
        // Preparation picks up the version that was just installed, not the one installed before
        // it.
        Assert.Equal("1.1.0", prepared.Version);
        await LaunchTests.StartAndWaitAsync(launcher, prepared);
        // started.txt is written by the fake client script, which proves that the client ran in
        // the prepared working directory.
        Assert.True(File.Exists(Path.Combine(prepared.WorkingDirectory, "started.txt")));
    }

    [Fact]
    public async Task Verify_InstallsWhenNothingIsInstalled_ElseChecksTheInstalledFiles()
    {
        using var box = new Sandbox();
        var source = new LocalDirectorySource(box.Package("1.0.0"));
        // With nothing installed (null), any source version requires an install.
        Assert.True(PackageUpdatePolicy.RequiresInstall(null, "1.0.0"));
        await box.Engine.InstallAsync(source, new OperationOptions());

        Assert.False(PackageUpdatePolicy.RequiresInstall("1.0.0", "1.0.0"));
        // An installed version newer than the source does not trigger an install. A pre-release,
        // such as 1.0.0-rc.1 against 1.0.0, is older than its release and does.
        Assert.False(PackageUpdatePolicy.RequiresInstall("1.1.0", "1.0.0"));
        Assert.True(PackageUpdatePolicy.RequiresInstall("1.0.0-rc.1", "1.0.0"));
        Assert.True((await box.Engine.VerifyAsync()).IsValid);
    }

    [Fact]
    public async Task Repair_RestoresAMissingFile_AMissingSeedFile_AndThePlayerDataLink()
    {
        using var box = new Sandbox();
        var package = box.Package("1.0.0");
        await box.Engine.InstallAsync(new LocalDirectorySource(package), new OperationOptions());
        File.Delete(box.Installed(Sandbox.Razor));
        File.Delete(box.Installed(Sandbox.Seed));
        // Removes a verified file, the seed file and the Profiles link, each of which Repair has
        // to restore.
        Directory.Delete(box.Installed(Sandbox.Profiles));

        var result = await box.Engine.RepairAsync(new LocalDirectorySource(package), new OperationOptions());
        // Changed lists exactly the two restored files, in this order. The restored link is not
        // counted among them.
        Assert.Equal([Sandbox.Razor, Sandbox.Seed], result.Changed);
        Assert.True(result.Report!.IsValid);
        Assert.StartsWith("Repair completed: 2 files replaced.", result.Summary);
        // Profiles comes back as a link to the user-data folder "razor/Profiles" named in the
        // manifest's Preserved entry.
        Assert.Equal(box.Layout.UserDataPath("razor/Profiles"), FileSystemOps.GetLinkTarget(box.Installed(Sandbox.Profiles)));
    }

    [Fact]
    public void UoFolder_ChoiceIsValidatedWithAMessageForThePlayer()
    {
        using var box = new Sandbox();
        // An entry such as "a|b" is satisfied by either file. The test later shows that the name
        // match ignores case: CLILOC.FRA satisfies Cliloc.FRA.
        var compatibility = new Manifest.CompatibilityInfo { RequiredUoFiles = { "tiledata.mul", "Cliloc.enu|Cliloc.FRA" } };

        Assert.Equal("Select the folder of an Ultima Online Classic installation.",
            UoInstallationValidator.Validate(Path.Combine(box.Dir, "nowhere"), compatibility, box.Layout.Root).Describe());
        Assert.Equal("Files are missing from the Ultima Online installation: Cliloc.enu or Cliloc.FRA",
            UoInstallationValidator.Validate(box.Uo, compatibility, box.Layout.Root).Describe());
        File.WriteAllText(Path.Combine(box.Uo, "CLILOC.FRA"), "fr");
        Assert.Equal("Valid Ultima Online installation.", UoInstallationValidator.Validate(box.Uo, compatibility, box.Layout.Root).Describe());
    }

    [Fact]
    public void SelfUpdate_RunsOnlyForTheReleasedExecutable_AndCleansUpLeftovers()
    {
        using var box = new Sandbox();
        // A process path that is not IxtaNo.exe, such as the dotnet host, cannot self-update.
        Assert.False(LauncherSelfUpdater.CanSelfUpdate("/usr/bin/dotnet", out var reason));
        Assert.Equal("not running as IxtaNo.exe", reason);
        var dev = Directory.CreateDirectory(Path.Combine(box.Dir, "bin", "Release")).FullName;
        // An IxtaNo.exe under a bin/Release folder counts as a development build.
        Assert.False(LauncherSelfUpdater.CanSelfUpdate(Path.Combine(dev, "IxtaNo.exe"), out reason));
        Assert.Equal("development build", reason);

        var exe = Path.Combine(box.Dir, "IxtaNo.exe");
        // Only the leftovers exist here, a ".old" copy and a partial ".download". Once
        // CleanupLeftovers removes both, the folder is empty.
        File.WriteAllText(exe + ".old", "old");
        File.WriteAllText(Path.Combine(box.Dir, "IxtaNo.exe.download"), "partial");
        Assert.True(LauncherSelfUpdater.CanSelfUpdate(exe, out _));
        LauncherSelfUpdater.CleanupLeftovers(exe);
        Assert.Empty(Directory.GetFiles(box.Dir));
    }
}
