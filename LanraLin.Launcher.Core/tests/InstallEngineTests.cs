/*
 * Exercises the install engine end to end inside a disposable sandbox. The tests cover install and
 * update from a folder or over HTTP, dry runs, and refusal of a package that needs a newer
 * launcher. They also cover a damaged download, verification, repair, rollback, and the player's
 * data in both junction and copy mode. Each test builds and disposes its own sandbox, so no test
 * depends on files left by another. The last test checks SafePath's rules directly.
 */
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Sources;

namespace LanraLin.Launcher.Core.Tests;

public class InstallEngineTests
{
    [Fact]
    public async Task Install_ThenUpdateOverHttp_ReusesCarriesSeedDownloadsChanged_AndPrunesOldVersions()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        // The seed file is edited so that the update must carry the player's version across rather
        // than replace it.
        File.WriteAllText(box.Installed(Sandbox.Seed), "edited by the player");

        // Serving the next package from a loopback URL makes the factory pick the HTTP source
        // instead of a folder.
        using var server = new LoopbackServer(box.Package("1.1.0"));
        using var http = new HttpClient();
        var result = await box.Engine.InstallAsync(PackageSourceFactory.Create(server.BaseUri.ToString(), http), new OperationOptions());

        // Only the data file differs between 1.0.0 and 1.1.0: one download, four reused files and
        // one kept seed. Changed lists just the downloaded path.
        Assert.Equal("1.1.0 from 1.0.0: 1 to download, 4 reused, 1 seed file kept", result.Plan!.Describe());
        Assert.Equal([Sandbox.Data], result.Changed);
        Assert.Equal("edited by the player", File.ReadAllText(box.Installed(Sandbox.Seed)));
        Assert.Equal("data 1.1.0", File.ReadAllText(box.Installed(Sandbox.Data)));

        // After a third version, state shows 1.2.0 as current and 1.1.0 as previous, and only
        // those two version folders remain, so 1.0.0 was pruned.
        await box.InstallAsync("1.2.0");
        var state = box.Engine.LoadState();
        Assert.Equal(("1.2.0", "1.1.0"), (state.CurrentVersion, state.PreviousVersion));
        // Ordered because GetDirectories returns folders in no guaranteed order.
        Assert.Equal(["1.1.0", "1.2.0"], Directory.GetDirectories(box.Layout.Versions).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Install_DryRunWritesNothing_AndAPackageForANewerLauncherIsRefused()
    {
        using var box = new Sandbox();
        // A dry run reports all six package files to download under a "[Simulation]" prefix and
        // does not even create the Versions folder.
        var dry = await box.Engine.InstallAsync(new LocalDirectorySource(box.Package("1.0.0")), new OperationOptions { DryRun = true });
        Assert.True(dry.DryRun);
        Assert.StartsWith("[Simulation] 1.0.0: 6 to download", dry.Summary);
        Assert.False(Directory.Exists(box.Layout.Versions));

        // This package demands a launcher newer than the engine's, so the install throws and state
        // still records no version.
        var tooNew = new LocalDirectorySource(box.Package("2.0.0", m => m.MinimumLauncherVersion = "1.5.0"));
        await Assert.ThrowsAsync<LauncherTooOldException>(() => box.Engine.InstallAsync(tooNew, new OperationOptions()));
        Assert.Null(box.Engine.LoadState().CurrentVersion);
    }

    [Fact]
    public async Task Install_WithADamagedDownload_KeepsTheCurrentVersionAndLeavesNoStaging()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        var bad = box.Package("1.1.0");
        // The data file inside the package is overwritten, so its content no longer matches what
        // the manifest lists, and the install throws.
        File.WriteAllText(Path.Combine(bad, Sandbox.Data), "tampered");

        await Assert.ThrowsAsync<InvalidDataException>(() => box.Engine.InstallAsync(new LocalDirectorySource(bad), new OperationOptions()));
        // The failed update must leave 1.0.0 active with its files intact, an empty staging folder
        // and no 1.1.0 folder.
        Assert.Equal("1.0.0", box.Engine.LoadState().CurrentVersion);
        Assert.Equal("data 1.0.0", File.ReadAllText(box.Installed(Sandbox.Data)));
        Assert.Empty(Directory.GetFileSystemEntries(box.Layout.Staging));
        Assert.False(Directory.Exists(box.Layout.VersionDirectory("1.1.0")));
    }

    [Fact]
    public async Task Update_DownloadsAReusedFileAgain_WhenTheInstalledCopyWasModified()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        // A file the update would otherwise reuse is altered, so the update has to fetch it again
        // instead of carrying the modified copy.
        File.WriteAllText(box.Installed(Sandbox.Razor), "RAZOR");

        await box.InstallAsync("1.1.0");
        Assert.Equal("razor", File.ReadAllText(box.Installed(Sandbox.Razor)));
        Assert.True((await box.Engine.VerifyAsync()).IsValid);
    }

    [Fact]
    public async Task Verify_ReportsMissingAndDamagedFiles_AndAcceptsAnEditedSeedFile()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        // An edited seed file still passes, because seeds are checked only for presence.
        File.WriteAllText(box.Installed(Sandbox.Seed), "edited");
        Assert.True((await box.Engine.VerifyAsync()).IsValid);

        File.Delete(box.Installed(Sandbox.Guard));
        File.WriteAllText(box.Installed(Sandbox.Data), "data 9.9.9");
        var report = await box.Engine.VerifyAsync();

        Assert.False(report.IsValid);
        Assert.Equal([Sandbox.Guard], report.Missing.Select(f => f.Path));
        Assert.Equal([Sandbox.Data], report.Corrupt.Select(f => f.Path));
        // NeedsRepair lists missing files first, then damaged ones.
        Assert.Equal([Sandbox.Guard, Sandbox.Data], report.NeedsRepair.Select(f => f.Path));
    }

    [Fact]
    public async Task Repair_DryRunChangesNothing_ThenReplacesTheDamagedFile()
    {
        using var box = new Sandbox();
        var package = box.Package("1.0.0");
        await box.Engine.InstallAsync(new LocalDirectorySource(package), new OperationOptions());
        File.WriteAllText(box.Installed(Sandbox.Data), "damaged!!!");

        var dry = await box.Engine.RepairAsync(new LocalDirectorySource(package), new OperationOptions { DryRun = true });
        // The exact summary text is pinned, including "1 files", and the dry run leaves the
        // damaged content in place.
        Assert.Equal($"[Simulation] 1 files and 0 links would be repaired: {Sandbox.Data}", dry.Summary);
        Assert.Equal("damaged!!!", File.ReadAllText(box.Installed(Sandbox.Data)));

        var done = await box.Engine.RepairAsync(new LocalDirectorySource(package), new OperationOptions());
        Assert.Equal([Sandbox.Data], done.Changed);
        Assert.True(done.Report!.IsValid);
        Assert.Equal("data 1.0.0", File.ReadAllText(box.Installed(Sandbox.Data)));
    }

    [Fact]
    public async Task Rollback_ActivatesThePreviousVersion_AndRefusesWithoutOne()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        // With a single installed version there is nothing to roll back to, so the call throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => box.Engine.RollbackAsync(new OperationOptions()));

        await box.InstallAsync("1.1.0");
        var result = await box.Engine.RollbackAsync(new OperationOptions());

        var state = box.Engine.LoadState();
        // Rollback swaps the two versions: 1.0.0 becomes current and 1.1.0 becomes previous.
        Assert.Equal(("1.0.0", "1.1.0"), (state.CurrentVersion, state.PreviousVersion));
        Assert.Equal("data 1.0.0", File.ReadAllText(box.Installed(Sandbox.Data)));
        Assert.True(result.Report!.IsValid);
    }

    [Fact]
    public async Task PlayerData_LivesOutsideVersions_AndSurvivesUpdateAndPruning()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        File.WriteAllText(Path.Combine(box.Installed(Sandbox.Profiles), "macros.xml"), "save");
        // By default the profiles folder inside the version is a link into the shared user-data
        // store.
        Assert.Equal(UserDataMode.Junctions, box.Engine.LoadState().UserDataMode);
        Assert.True(FileSystemOps.IsReparsePoint(box.Installed(Sandbox.Profiles)));

        await box.InstallAsync("1.1.0");
        // Pruning 1.0.0 must delete its profiles link without following it, or the saved macros in
        // the store would be lost.
        await box.InstallAsync("1.2.0"); // prunes 1.0.0, whose data folder is a link

        Assert.Equal("save", File.ReadAllText(Path.Combine(box.Installed(Sandbox.Profiles), "macros.xml")));
        Assert.Equal("save", File.ReadAllText(Path.Combine(box.Layout.UserDataPath("razor/Profiles"), "macros.xml")));
    }

    [Fact]
    public async Task PlayerData_InCopyMode_IsBackedUpAndCarriedIntoTheNextVersion()
    {
        using var box = new Sandbox();
        // In forced copy mode the profiles folder is a real folder inside the version, not a link.
        box.Engine.ForcedUserDataMode = UserDataMode.Copy;
        await box.InstallAsync("1.0.0");
        var profiles = box.Installed(Sandbox.Profiles);
        Assert.False(FileSystemOps.IsReparsePoint(profiles));
        File.WriteAllText(Path.Combine(profiles, "macros.xml"), "save");

        // Preparing for launch copies the version's profiles into the user-data store.
        box.Engine.PrepareUserDataForLaunch(box.Engine.LoadCurrentManifest()!, box.Layout.VersionDirectory("1.0.0"));
        var store = Path.Combine(box.Layout.UserDataPath("razor/Profiles"), "macros.xml");
        Assert.Equal("save", File.ReadAllText(store));

        File.WriteAllText(Path.Combine(profiles, "macros.xml"), "later save");
        // The write time is set a minute ahead so the edited file is strictly newer than the
        // stored copy, even where timestamps are coarse.
        File.SetLastWriteTimeUtc(Path.Combine(profiles, "macros.xml"), DateTime.UtcNow.AddMinutes(1));
        await box.InstallAsync("1.1.0");
        Assert.Equal("later save", File.ReadAllText(Path.Combine(box.Installed(Sandbox.Profiles), "macros.xml")));
        Assert.True((await box.Engine.VerifyAsync()).IsValid);
    }

    [Fact]
    public void SafePath_RefusesPathsThatLeaveTheirFolder()
    {
        // Backslashes become '/', and empty and "." segments are dropped.
        Assert.Equal("a/b/c.txt", SafePath.NormalizeRelative(@".\a\\b/./c.txt"));
        // Refused in turn: a parent step, a parent step after a folder, a leading slash, a drive
        // letter, an empty path and a path of only ".".
        foreach (var bad in new[] { "../x", "a/../../x", "/etc/passwd", @"C:\x", "", "./" })
            Assert.Throws<InvalidDataException>(() => SafePath.NormalizeRelative(bad));
        // The comparison ignores case and stops at a segment boundary, so "Data/PluginsX" is not
        // under "Data/Plugins".
        Assert.True(SafePath.IsUnderRelative("Data/Plugins/x", "data/plugins"));
        Assert.False(SafePath.IsUnderRelative("Data/PluginsX", "Data/Plugins"));
        // A shared string prefix does not count as inside: /tmp/rootx is not within /tmp/root.
        Assert.False(SafePath.IsInside("/tmp/rootx/a", "/tmp/root"));
    }
}
