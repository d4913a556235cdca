using System.Text;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Manifest;
using LanraLin.Launcher.Core.Sources;

namespace LanraLin.Launcher.Core.Install;

/// <summary>
/// Foundation of the launcher: installs, verifies and repairs an immutable
/// version following the update algorithm of the architecture document.
/// Every destructive operation supports a dry-run variant.
/// </summary>
public sealed class InstallEngine
{
    private const long MaxManifestBytes = 32L * 1024 * 1024;

    private readonly InstallLayout _layout;
    private readonly ILauncherLog _log;
    private readonly SemVer _launcherVersion;

    /// <summary>
    /// Test hook. Fires (on the staging thread) right after a file has been
    /// placed in staging, before activation — the point where the real
    /// launcher has finished all the downloading and is about to swap
    /// versions. Never set outside tests.
    /// </summary>
    internal Action<string>? AfterFileStaged { get; set; }

    /// <summary>
    /// Test hook. Overrides the user-data mode regardless of
    /// <see cref="InstallState.UserDataMode"/>. Used to exercise the
    /// copy-mode compatibility path on filesystems that always allow
    /// junctions. Never set outside tests.
    /// </summary>
    internal UserDataMode? ForcedUserDataMode { get; set; }

    public InstallEngine(InstallLayout layout, ILauncherLog log, string launcherVersion)
    {
        _layout = layout;
        _log = log;
        _launcherVersion = SemVer.Parse(launcherVersion);
    }

    public InstallLayout Layout => _layout;

    public InstallState LoadState() => InstallState.Load(_layout);

    /// <summary>Manifest currently installed, if any.</summary>
    public PackageManifest? LoadInstalledManifest(string? version)
    {
        if (version is null)
        {
            return null;
        }

        var path = _layout.InstalledManifestPath(version);
        return File.Exists(path) ? PackageManifest.Parse(File.ReadAllText(path), false) : null;
    }

    public PackageManifest? LoadCurrentManifest() => LoadInstalledManifest(LoadState().CurrentVersion);

    /// <summary>Downloads and validates the manifest of the update source.</summary>
    public async Task<PackageManifest> LoadRemoteManifestAsync(IPackageSource source, CancellationToken cancellationToken = default)
    {
        await using var stream = await source.OpenAsync("manifest.json", cancellationToken);
        using var limited = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // The size is checked before each write, so at most 32 MiB is ever kept in memory even
            // when the source sends more or reports no length.
            if (limited.Length + read > MaxManifestBytes)
            {
                throw new InvalidDataException("The manifest exceeds the maximum allowed size.");
            }

            limited.Write(buffer, 0, read);
        }

        var manifest = PackageManifest.Parse(Encoding.UTF8.GetString(limited.ToArray()), true);
        // A manifest that needs a newer launcher is refused before planning, so no file is
        // downloaded for a version this launcher cannot handle.
        if (SemVer.Parse(manifest.MinimumLauncherVersion) > _launcherVersion)
        {
            throw new LauncherTooOldException(manifest.MinimumLauncherVersion, _launcherVersion.ToString());
        }

        return manifest;
    }

    /// <summary>
    /// Decides how each file of the new version is obtained. Preferring the
    /// local installed version (linking or copying, always verified) before
    /// downloading is the reason an update only ships the delta.
    /// </summary>
    public InstallPlan Plan(PackageManifest manifest, InstallState state)
    {
        var installed = LoadInstalledManifest(state.CurrentVersion);
        var currentDir = state.CurrentVersion is null ? null : _layout.VersionDirectory(state.CurrentVersion);

        var plan = new InstallPlan
        {
            TargetVersion = manifest.PackageVersion,
            CurrentVersion = state.CurrentVersion,
        };

        foreach (var file in manifest.Files)
        {
            var previous = installed?.FindFile(file.Path);
            var localPath = currentDir is null ? null : SafePath.Resolve(currentDir, file.Path);

            // A seed file that still exists locally is always carried over, whatever its hash, so
            // the player's edits survive the update.
            if (file.Policy == FilePolicy.Seed && localPath is not null && File.Exists(localPath))
            {
                plan.Files.Add(new PlannedFile(file, FileAction.CarrySeed));
            }
            else if (previous is not null && FileHasher.HashEquals(previous.Sha256, file.Sha256)
                     && localPath is not null && File.Exists(localPath))
            {
                plan.Files.Add(new PlannedFile(file, FileAction.Reuse));
            }
            else
            {
                plan.Files.Add(new PlannedFile(file, FileAction.Download));
            }
        }

        return plan;
    }

    /// <summary>
    /// Installs a version end to end: stage, verify, activate, commit state,
    /// and only then clean up. The executable of the running session is never
    /// removed; cleanup is deferred until no client is using the old version.
    /// </summary>
    public async Task<OperationResult> InstallAsync(
        IPackageSource source,
        OperationOptions options,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var manifest = await LoadRemoteManifestAsync(source, cancellationToken);
        var state = LoadState();
        var plan = Plan(manifest, state);
        _log.Info($"Installation plan from {source.Description}: {plan.Describe()}");

        if (options.DryRun)
        {
            return new OperationResult { DryRun = true, Plan = plan, Summary = $"[Simulation] {plan.Describe()}" };
        }

        using var installLock = AcquireLock();
        // Another launcher may have committed since the state was read, so the state is read again
        // under the lock and the plan follows it.
        state = LoadState();
        plan = Plan(manifest, state);

        _layout.EnsureBaseDirectories();
        CleanStaleStaging();

        var stagingDir = Path.Combine(_layout.Staging, $"{manifest.PackageVersion}-{Guid.NewGuid():N}");
        var targetDir = _layout.VersionDirectory(manifest.PackageVersion);
        string? displacedDir = null; // a previous attempt at the same version

        var committed = false;
        try
        {
            await StageAsync(source, manifest, plan, state, stagingDir, progress, cancellationToken);

            // Persist the manifest locally as .lanralin/manifest.json (ground truth).
            FileSystemOps.WriteAllTextAtomic(Path.Combine(stagingDir, ".lanralin", "manifest.json"), manifest.ToJson());

            progress?.Report(new InstallProgress("Activating version", 0.97));
            var mode = ResolveUserDataMode(state);

            // Rescue playtime that happened since the last backup before the old
            // version directory disappears.
            var previousManifest = LoadInstalledManifest(state.CurrentVersion);
            if (previousManifest is not null)
            {
                BackupUserData(previousManifest, _layout.VersionDirectory(state.CurrentVersion!), mode);
            }

            // An earlier install of this same version is moved aside, not deleted, so a failure
            // before the state is saved can move it back.
            if (Directory.Exists(targetDir))
            {
                // Replacing a directory that a running client uses would fail or break that
                // client, so the whole install stops here.
                if (ProcessGuard.IsClientRunningUnder(targetDir))
                {
                    throw new ClientRunningException();
                }

                // Renaming is atomic; deleting first would leave a gap.
                displacedDir = $"{targetDir}.replaced-{DateTime.UtcNow:yyyyMMddHHmmss}";
                Directory.Move(targetDir, displacedDir);
            }

            // Activation is one directory rename, so the target directory is never seen half
            // filled.
            Directory.Move(stagingDir, targetDir);
            EnsureUserData(manifest, targetDir, mode);

            // A reinstall of the current version keeps PreviousVersion as it is, so the rollback
            // target is not replaced by the version itself.
            if (!plan.IsReinstall)
            {
                state.PreviousVersion = state.CurrentVersion;
                state.CurrentVersion = manifest.PackageVersion;
            }

            state.History.Add($"{DateTimeOffset.UtcNow:O} install {manifest.PackageVersion}");
            state.Save(_layout);
            // From this point the new version is recorded as current, so a later error must not
            // restore the displaced directory over it.
            committed = true;
        }
        catch (Exception ex)
        {
            _log.Error("The installation failed; the previous version is kept intact.", ex);
            // Only before commit is the displaced copy moved back into place; it goes back exactly
            // where it was taken from.
            if (!committed)
            {
                TryDelete(stagingDir);
                if (displacedDir is not null && Directory.Exists(displacedDir))
                {
                    TryDelete(targetDir);
                    Directory.Move(displacedDir, targetDir);
                    displacedDir = null;
                }
            }

            throw;
        }
        finally
        {
            // Deleting again here covers the success path and any staging left over by a failed
            // rollback attempt; TryDelete only logs on failure.
            TryDelete(stagingDir);
        }

        if (displacedDir is not null)
        {
            TryDelete(displacedDir);
        }

        // Pruning runs after the state is saved, so it sees the new current and previous versions
        // and never deletes either one.
        Prune(state);

        progress?.Report(new InstallProgress("Installed", 1));
        var result = new OperationResult { Plan = plan, Summary = $"LanraLin {manifest.PackageVersion} instalado. {plan.Describe()}" };
        // Only downloaded files count as changed; reused and carried files came from the local
        // disk.
        result.Changed.AddRange(plan.Files.Where(f => f.Action == FileAction.Download).Select(f => f.File.Path));
        _log.Info(result.Summary);
        return result;
    }

    private async Task StageAsync(
        IPackageSource source,
        PackageManifest manifest,
        InstallPlan plan,
        InstallState state,
        string stagingDir,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingDir);
        var currentDir = state.CurrentVersion is null ? null : _layout.VersionDirectory(state.CurrentVersion);
        // Math.Max keeps the divisor at 1 or more, so an empty plan or one of all-zero sizes still
        // reports 0 progress rather than dividing by zero.
        var totalBytes = Math.Max(1L, plan.Files.Sum(f => f.File.Size));
        long doneBytes = 0;

        foreach (var planned in plan.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var file = planned.File;
            var destination = SafePath.Resolve(stagingDir, file.Path);
            // Staging only covers 0–0.95 of the progress; activation reports 0.97 and completion
            // reports 1.
            progress?.Report(new InstallProgress("Preparing files", 0.95 * doneBytes / totalBytes, file.Path));

            switch (planned.Action)
            {
                case FileAction.Reuse:
                {
                    var local = SafePath.Resolve(currentDir!, file.Path);
                    await FileSystemOps.LinkOrCopyFileAsync(local, destination, cancellationToken);

                    // Hardlinks share data with the previous version: never trust them blindly.
                    if (await FileHasher.CheckAsync(destination, file.Size, file.Sha256, cancellationToken) != FileCheck.Ok)
                    {
                        _log.Warn($"Local copy modified, it will be downloaded: {file.Path}");
                        await DownloadVerifiedAsync(source, file, destination, cancellationToken);
                    }

                    break;
                }

                case FileAction.CarrySeed:
                {
                    var local = SafePath.Resolve(currentDir!, file.Path);
                    // Copied rather than linked, so edits to the carried seed file stay out of the
                    // previous version's copy; it is not hash-checked because players are expected
                    // to change it.
                    await FileSystemOps.CopyFileAsync(local, destination, cancellationToken);
                    break;
                }

                default:
                    await DownloadVerifiedAsync(source, file, destination, cancellationToken);
                    break;
            }

            doneBytes += file.Size;

            // Called after every file, whatever its action, and before the loop checks for
            // cancellation again.
            AfterFileStaged?.Invoke(file.Path);
        }
    }

    private static async Task DownloadVerifiedAsync(
        IPackageSource source,
        ManifestFile file,
        string destination,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The file is written under a .part name and only moved to its final name after the hash
        // check, so a wrong or partial download never sits at the destination.
        var temporary = destination + ".part";

        await using (var input = await source.OpenAsync(file.SourcePath, cancellationToken))
        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
        {
            await input.CopyToAsync(output, 1 << 20, cancellationToken);
        }

        if (await FileHasher.CheckAsync(temporary, file.Size, file.Sha256, cancellationToken) != FileCheck.Ok)
        {
            File.Delete(temporary);
            throw new InvalidDataException($"The downloaded file fails SHA-256 verification: {file.Path}");
        }

        // With overwrite set, the move also replaces a linked copy that failed verification in
        // staging.
        File.Move(temporary, destination, overwrite: true);
    }

    /// <summary>Verifies an installed version against its manifest (size + SHA-256).</summary>
    public async Task<VerificationReport> VerifyAsync(
        string? version = null,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        version ??= LoadState().CurrentVersion;
        var manifest = LoadInstalledManifest(version)
                       ?? throw new InvalidOperationException("No LanraLin version is installed.");
        var versionDir = _layout.VersionDirectory(version!);

        var report = new VerificationReport { Version = version! };
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            var path = SafePath.Resolve(versionDir, file.Path);
            // The fraction is taken before the file is checked, so it runs from 0 up to (n-1)/n
            // and the final report sets 1.
            progress?.Report(new InstallProgress("Verifying", (double)i / manifest.Files.Count, file.Path));

            if (file.Policy == FilePolicy.Seed)
            {
                // Seed files are meant to be edited by the player: only absence matters.
                if (File.Exists(path)) report.Ok.Add(file);
                else report.SeedMissing.Add(file);

                continue;
            }

            switch (await FileHasher.CheckAsync(path, file.Size, file.Sha256, cancellationToken))
            {
                case FileCheck.Ok: report.Ok.Add(file); break;
                case FileCheck.Missing: report.Missing.Add(file); break;
                default: report.Corrupt.Add(file); break;
            }
        }

        var mode = ResolveUserDataMode(LoadState(), persist: false);
        foreach (var preserved in manifest.Preserved)
        {
            var segment = SafePath.Resolve(versionDir, preserved.Path);
            // A junction found here in copy mode is also reported broken, since copy mode expects
            // a real folder.
            if (mode == UserDataMode.Copy)
            {
                // In copy mode the user-data is the folder itself, not a link
                // onto the shared area — verifying the link target would
                // wrongly flag every install as broken.
                if (!Directory.Exists(segment) || FileSystemOps.IsReparsePoint(segment))
                    report.BrokenLinks.Add(preserved.Path);
            }
            else
            {
                var link = _layout.UserDataPath(preserved.UserData);
                var target = FileSystemOps.GetLinkTarget(segment);
                // Trailing separators are trimmed and case is ignored, so "C:\x\" and "c:\X" count
                // as the same target.
                if (target is null || !string.Equals(Path.GetFullPath(target).TrimEnd('\\'),
                        link.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    report.BrokenLinks.Add(preserved.Path);
                }
            }
        }

        progress?.Report(new InstallProgress("Verified", 1));
        _log.Info(report.Describe());
        return report;
    }

    /// <summary>
    /// Fixes every problem a verification reported by downloading the exact
    /// files from the update source and restoring missing seed files.
    /// User data and custom files are never touched.
    /// </summary>
    public async Task<OperationResult> RepairAsync(
        IPackageSource source,
        OperationOptions options,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        var manifest = LoadInstalledManifest(state.CurrentVersion)
                       ?? throw new InvalidOperationException("There is no installed version to repair. Use Install.");
        var versionDir = _layout.VersionDirectory(state.CurrentVersion!);
        var report = await VerifyAsync(state.CurrentVersion, progress, cancellationToken);
        // Missing seed files are restored as shipped; edited seed files count as Ok and are never
        // overwritten.
        var toFix = report.NeedsRepair.Concat(report.SeedMissing).ToList();

        // With nothing to fix, this returns a report without taking the lock, even when DryRun is
        // false.
        if (options.DryRun || report.IsValid)
        {
            var summary = !report.IsValid
                ? $"[Simulation] {toFix.Count} files and {report.BrokenLinks.Count} links would be repaired: {string.Join(", ", toFix.Take(10).Select(f => f.Path))}{(toFix.Count > 10 ? "…" : "")}"
                : report.Describe();
            return new OperationResult { DryRun = options.DryRun, Report = report, Summary = summary };
        }

        using var installLock = AcquireLock();

        // The running-client check is skipped when only links need fixing, since no file is
        // replaced.
        if (toFix.Count > 0 && ProcessGuard.IsClientRunningUnder(versionDir))
        {
            throw new ClientRunningException();
        }

        var stagingDir = Path.Combine(_layout.Staging, $"repair-{Guid.NewGuid():N}");
        var result = new OperationResult { Report = report, Summary = "" };

        try
        {
            // Download everything before touching the installation, so no version
            // is ever left half repaired.
            for (var i = 0; i < toFix.Count; i++)
            {
                progress?.Report(new InstallProgress("Downloading repairs", (double)i / Math.Max(1, toFix.Count), toFix[i].Path));
                await DownloadVerifiedAsync(source, toFix[i], SafePath.Resolve(stagingDir, toFix[i].Path), cancellationToken);
            }

            foreach (var file in toFix)
            {
                var destination = SafePath.Resolve(versionDir, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(SafePath.Resolve(stagingDir, file.Path), destination, overwrite: true);
                result.Changed.Add(file.Path);
            }

            EnsureUserData(manifest, versionDir);
        }
        finally
        {
            TryDelete(stagingDir);
        }

        // The repair is only reported as done after a second full verification succeeds; otherwise
        // it throws even though files have already moved.
        var finalReport = await VerifyAsync(state.CurrentVersion, progress, cancellationToken);
        if (!finalReport.IsValid)
        {
            throw new InvalidDataException("The post-repair verification failed: " + finalReport.Describe());
        }

        var done = new OperationResult { Report = finalReport, Summary = $"Repair completed: {result.Changed.Count} files replaced. {finalReport.Describe()}" };
        done.Changed.AddRange(result.Changed);
        _log.Info(done.Summary);
        return done;
    }

    /// <summary>
    /// Switches back to the previous version without downloading anything:
    /// only <c>CurrentVersion</c> changes, the old version is still on disk.
    /// Always validates the candidate before activating it.
    /// </summary>
    public async Task<OperationResult> RollbackAsync(
        OperationOptions options,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        if (state.PreviousVersion is null || LoadInstalledManifest(state.PreviousVersion) is null)
        {
            throw new InvalidOperationException("There is no previous version available to roll back to.");
        }

        var report = await VerifyAsync(state.PreviousVersion, progress, cancellationToken);
        // Broken links and missing seed files do not block rollback; EnsureUserData below rebuilds
        // the links.
        if (report.Missing.Count > 0 || report.Corrupt.Count > 0)
        {
            throw new InvalidDataException(
                $"The previous version {state.PreviousVersion} is not valid and will not be activated: {report.Describe()}");
        }

        if (options.DryRun)
        {
            return new OperationResult { DryRun = true, Report = report, Summary = $"[Simulation] {state.PreviousVersion} would be activated instead of {state.CurrentVersion}." };
        }

        using var installLock = AcquireLock();
        // Another launcher may have changed the versions since the candidate was verified; then this
        // rollback no longer applies.
        var locked = LoadState();
        if (locked.CurrentVersion != state.CurrentVersion || locked.PreviousVersion != state.PreviousVersion)
        {
            throw new InvalidOperationException("Another launcher operation changed the installed versions.");
        }

        state = locked;

        var mode = ResolveUserDataMode(state);

        // Rescue playtime into the user-data area before the current version goes away.
        var current = LoadInstalledManifest(state.CurrentVersion);
        if (current is not null)
        {
            BackupUserData(current, _layout.VersionDirectory(state.CurrentVersion!), mode);
        }

        // The manifest of the old version knows about the user-data of that era.
        var previousManifest = LoadInstalledManifest(state.PreviousVersion);
        EnsureUserData(previousManifest!, _layout.VersionDirectory(state.PreviousVersion!), mode);

        (state.CurrentVersion, state.PreviousVersion) = (state.PreviousVersion, state.CurrentVersion);
        state.History.Add($"{DateTimeOffset.UtcNow:O} rollback {state.PreviousVersion} -> {state.CurrentVersion}");
        state.Save(_layout);

        var summary = $"Rollback completed: active version {state.CurrentVersion} (previous {state.PreviousVersion}).";
        _log.Info(summary);
        return new OperationResult { Report = report, Summary = summary };
    }

    /// <summary>
    /// Decides how user data is reconciled on this machine: directory
    /// junctions when the filesystem allows them, copy mode otherwise. The
    /// choice is recorded so the first launch decides for everybody.
    /// </summary>
    public UserDataMode ResolveUserDataMode(InstallState state, bool persist = true)
    {
        if (ForcedUserDataMode is { } forced)
        {
            return forced;
        }

        if (state.UserDataMode is { } known)
        {
            return known;
        }

        // The launcher folder must exist before junction support can be probed inside it.
        Directory.CreateDirectory(_layout.LauncherDirectory);
        var mode = FileSystemOps.CanTraverseJunctions(_layout.LauncherDirectory)
            ? UserDataMode.Junctions
            : UserDataMode.Copy;

        _log.Info(mode == UserDataMode.Junctions
            ? "User data kept separate through junctions."
            : "The system does not allow junctions in this folder; copy mode will be used for user data.");

        // VerifyAsync passes persist false, so a read-only check never writes state.
        if (persist)
        {
            state.UserDataMode = mode;
            state.Save(_layout);
        }

        return mode;
    }

    /// <summary>
    /// Creates (or reconciles) the user-data area of a version.
    /// In junction mode the preserved paths become junctions; in copy mode
    /// save folders become real folders seeded from the shared user data.
    /// </summary>
    public void EnsureUserData(PackageManifest manifest, string versionDir)
        => EnsureUserData(manifest, versionDir, ResolveUserDataMode(LoadState()));

    /// <summary>
    /// Copy mode only: before a version directory is exchanged or removed,
    /// copies every preserved folder back into the shared store without
    /// overwriting anything. Junction mode keeps data in the store directly.
    /// </summary>
    public void BackupUserData(PackageManifest manifest, string versionDir, UserDataMode mode)
    {
        // In junction mode the data already lives in the shared store, so nothing is copied.
        if (mode != UserDataMode.Copy || !Directory.Exists(versionDir))
        {
            return;
        }

        foreach (var preserved in manifest.Preserved)
        {
            var segment = SafePath.Resolve(versionDir, preserved.Path);
            // A junction is skipped so the store is never synced onto itself.
            if (!Directory.Exists(segment) || FileSystemOps.IsReparsePoint(segment))
            {
                continue;
            }

            var copied = FileSystemOps.SyncNewer(segment, _layout.UserDataPath(preserved.UserData));
            if (copied > 0)
            {
                _log.Info($"User data backed up ({preserved.Path}): {copied} files.");
            }
        }
    }

    /// <summary>
    /// Restores user data from the shared area before a launch, so a
    /// version switch never starts without the player's save.
    /// </summary>
    public void PrepareUserDataForLaunch(PackageManifest manifest, string versionDir)
    {
        var mode = ResolveUserDataMode(LoadState());
        // Backing up before restoring makes files newer in the version folder reach the store
        // first, so restoring cannot bring back older copies over them.
        BackupUserData(manifest, versionDir, mode);
        EnsureUserData(manifest, versionDir, mode);
    }

    private void EnsureUserData(PackageManifest manifest, string versionDir, UserDataMode mode)
    {
        if (mode == UserDataMode.Copy)
        {
            // Copy mode: keep real folders and seed missing files from the shared user data.
            foreach (var preserved in manifest.Preserved)
            {
                var segment = SafePath.Resolve(versionDir, preserved.Path);
                var store = _layout.UserDataPath(preserved.UserData);

                // A junction left from junction mode is removed without recursion, so only the
                // link goes and the shared store stays intact.
                if (FileSystemOps.IsReparsePoint(segment))
                {
                    Directory.Delete(segment, recursive: false);
                }

                Directory.CreateDirectory(store);
                Directory.CreateDirectory(segment);
                // The store is synced into the folder only after both exist, so a new version
                // starts with the player's saves.
                FileSystemOps.SyncNewer(store, segment);
            }

            return;
        }

        EnsureUserDataLinks(manifest, versionDir);
    }

    private void EnsureUserDataLinks(PackageManifest manifest, string versionDir)
    {
        foreach (var preserved in manifest.Preserved)
        {
            var segment = SafePath.Resolve(versionDir, preserved.Path);
            var store = _layout.UserDataPath(preserved.UserData);
            Directory.CreateDirectory(store);

            var existingTarget = FileSystemOps.GetLinkTarget(segment);
            if (existingTarget is not null)
            {
                if (string.Equals(Path.GetFullPath(existingTarget).TrimEnd('\\'), store.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Directory.Delete(segment, recursive: false); // drops a link pointing elsewhere, never its target
            }
            else if (Directory.Exists(segment))
            {
                // Any real folder's contents are moved into the store before it is replaced by a
                // junction, so saves made there are not lost.
                MergeDirectoryInto(segment, store);
                FileSystemOps.DeleteDirectoryTree(segment);
            }
            else if (File.Exists(segment))
            {
                throw new IOException($"A file exists where the data folder {preserved.Path} should be.");
            }

            FileSystemOps.CreateJunction(segment, store);
        }
    }

    private void MergeDirectoryInto(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            if (File.Exists(destination))
            {
                // On a name clash the moved file gets a timestamp suffix, so both copies are kept
                // and neither is overwritten.
                destination += $".migrated-{DateTime.UtcNow:yyyyMMddHHmmss}";
                _log.Warn($"Conflict while migrating user data; both are kept: {relative}");
            }

            File.Move(file, destination);
        }
    }

    /// <summary>Deletes version directories that are neither current nor rollback target.</summary>
    public void Prune(InstallState state)
    {
        if (!Directory.Exists(_layout.Versions))
        {
            return;
        }

        foreach (var dir in Directory.EnumerateDirectories(_layout.Versions))
        {
            var name = Path.GetFileName(dir);
            // Names are compared ignoring case, matching how version directories are resolved on
            // the file system.
            if (string.Equals(name, state.CurrentVersion, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, state.PreviousVersion, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (ProcessGuard.IsClientRunningUnder(dir))
            {
                _log.Warn($"Version {name} is in use; it will be removed later.");
                continue;
            }

            if (TryDelete(dir))
            {
                _log.Info($"Old version removed: {name}");
            }
        }
    }

    private void CleanStaleStaging()
    {
        if (!Directory.Exists(_layout.Staging))
        {
            return;
        }

        // Staging folders are only deleted while the install lock is held, so no other operation's
        // staging is removed.
        foreach (var dir in Directory.EnumerateDirectories(_layout.Staging))
        {
            TryDelete(dir);
        }
    }

    private bool TryDelete(string path)
    {
        try
        {
            FileSystemOps.DeleteDirectoryTree(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Could not delete {path}: {ex.Message}");
            return false;
        }
    }

    private IDisposable AcquireLock()
    {
        Directory.CreateDirectory(_layout.LauncherDirectory);
        try
        {
            // FileShare.None makes the lock exclusive between processes, and DeleteOnClose removes
            // the file when it is disposed.
            return new FileStream(_layout.LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("Another launcher operation is in progress.");
        }
    }
}
