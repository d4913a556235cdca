/*
 * Data types passed between the install engine and its callers. A plan marks each manifest file
 * for download, reuse or carrying over a seed. An operation takes options and returns a result,
 * and progress is reported as a stage with a fraction. A verification report sorts manifest files
 * into correct, missing, damaged and missing seed files, and also lists broken links. Describe on
 * the plan and on the report builds the one-line summaries shown to the player.
 */
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Install;

public enum FileAction
{
    Download,
    Reuse,
    CarrySeed
}

public sealed record PlannedFile(ManifestFile File, FileAction Action);

public sealed class InstallPlan
{
    public required string TargetVersion { get; init; }
    public string? CurrentVersion { get; init; }
    public List<PlannedFile> Files { get; } = [];
    /// <summary>
    /// The target and current versions are compared ignoring case; with no current version the plan
    /// is never a reinstall.
    /// </summary>
    public bool IsReinstall => string.Equals(TargetVersion, CurrentVersion, StringComparison.OrdinalIgnoreCase);

    public string Describe()
    {
        int Count(FileAction action) => Files.Count(f => f.Action == action);
        var seeds = Count(FileAction.CarrySeed);
        // For example, target 1.1.0 from 1.0.0 with 1 download, 4 reused and 1 seed gives "1.1.0
        // from 1.0.0: 1 to download, 4 reused, 1 seed file kept". The plural s appears for every
        // seed count except 1.
        return $"{TargetVersion}{(CurrentVersion is null ? "" : " from " + CurrentVersion)}: "
               + $"{Count(FileAction.Download)} to download, {Count(FileAction.Reuse)} reused, {seeds} seed file{(seeds == 1 ? "" : "s")} kept";
    }
}

public sealed class OperationOptions
{
    /// <summary>Plan and report only; nothing on disk changes.</summary>
    public bool DryRun { get; init; }
}

public sealed class OperationResult
{
    public bool DryRun { get; init; }
    public InstallPlan? Plan { get; init; }
    public VerificationReport? Report { get; init; }
    public string Summary { get; init; } = "";
    /// <summary>Package paths written by the operation.</summary>
    public List<string> Changed { get; } = [];
}

public sealed record InstallProgress(string Stage, double Fraction, string? Detail = null);

public sealed class VerificationReport
{
    public required string Version { get; init; }
    public List<ManifestFile> Ok { get; } = [];
    public List<ManifestFile> Missing { get; } = [];
    public List<ManifestFile> Corrupt { get; } = [];
    public List<ManifestFile> SeedMissing { get; } = [];
    public List<string> BrokenLinks { get; } = [];

    /// <summary>
    /// Missing files are listed before damaged ones.
    /// </summary>
    public IEnumerable<ManifestFile> NeedsRepair => Missing.Concat(Corrupt);

    /// <summary>
    /// A missing seed file or a broken data link makes the report invalid too, not only a missing
    /// or damaged verified file.
    /// </summary>
    public bool IsValid => Missing.Count == 0 && Corrupt.Count == 0 && SeedMissing.Count == 0 && BrokenLinks.Count == 0;

    public string Describe() => IsValid
        ? $"Version {Version} verified: {Ok.Count} files correct."
        : $"Version {Version}: {Ok.Count} correct, {Missing.Count} missing, {Corrupt.Count} damaged, "
          + $"{SeedMissing.Count} editable files missing, {BrokenLinks.Count} broken data links.";
}
