/*
 * Defines the JSON shape of an asset patch: a definition holds groups, and each group has outputs
 * rebuilt from an original plus packaged data, and a list of client files to disable. It also
 * defines the status and result types reported when groups are prepared. Parse deserializes with
 * the manifest's shared JSON options and then validates. Validation rewrites each output's Data
 * path into normalized form, so a parsed definition is both checked and normalized.
 */
using System.Text.Json;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Assets;

public enum AssetOperation
{
    Append,
    Records
}

public enum AssetGroupState
{
    Ready,
    NeedsBuild,
    BaseMissing,
    BaseMismatch,
    Error
}

/// <summary>Reconstruction rules for a group of assets declared in the manifest.</summary>
public sealed class AssetPatchDefinition
{
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = "";
    public List<AssetGroup> Groups { get; set; } = [];
    public string? Description { get; set; }

    public static AssetPatchDefinition Parse(string json)
    {
        var def = JsonSerializer.Deserialize<AssetPatchDefinition>(json, PackageManifest.JsonOptions)
                  ?? throw new InvalidDataException("Empty asset patch.");
        def.Validate();
        return def;
    }

    public string ToJson() => JsonSerializer.Serialize(this, PackageManifest.JsonOptions);

    public void Validate()
    {
        if (Schema != 1) throw new InvalidDataException($"Unsupported patch schema: {Schema}");
        // The identifier must be non-blank and made only of ASCII letters, digits, '-', '.' and
        // '_'.
        if (string.IsNullOrWhiteSpace(Id) || Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new InvalidDataException("Invalid patch identifier.");
        // The set spans all groups, so an output name may appear once in the whole patch, compared
        // case-insensitively; 'a.dat' and 'A.DAT' in different groups still collide.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in Groups)
        {
            foreach (var output in group.Outputs)
            {
                ValidateFileName(output.Name);
                ValidateFileName(output.Base.File);
                // Assigns back in place, so Validate changes the object it checks.
                output.Data = SafePath.NormalizeRelative(output.Data);
                if (!names.Add(output.Name))
                    throw new InvalidDataException($"Duplicate output in patch: {output.Name}");
                if (!FileHasher.IsValidSha256(output.Base.Sha256) || !FileHasher.IsValidSha256(output.Result.Sha256)
                    || !FileHasher.IsValidSha256(output.DataSha256))
                    throw new InvalidDataException($"Invalid SHA-256 in {output.Name}");
                // Only record outputs are checked for a positive size; the default of 12 applies
                // when the JSON omits it.
                if (output.Operation == AssetOperation.Records && output.RecordSize <= 0)
                    throw new InvalidDataException($"Invalid record size in {output.Name}");
            }
            foreach (var name in group.Disable)
                ValidateFileName(name);
        }
    }

    /// <summary>Output names are replacement file names; they never include directories.</summary>
    private static void ValidateFileName(string name)
    {
        // Comparing with Path.GetFileName rejects any name that carries a directory part, such as
        // 'sub/a.dat'.
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name)
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('='))
            throw new InvalidDataException($"Invalid client file name: {name}");
    }
}

public sealed class AssetGroup
{
    public string Id { get; set; } = "";
    public string? Description { get; set; }
    public bool Required { get; set; } = true;
    public List<AssetOutput> Outputs { get; set; } = [];

    /// <summary>Client files redirected to an empty folder so that the client does not use them.</summary>
    public List<string> Disable { get; set; } = [];
}

/// <summary>A client file reconstructed from an original + packaged data by exact operations.</summary>
public sealed class AssetOutput
{
    public string Name { get; set; } = "";
    public AssetOperation Operation { get; set; }
    public int RecordSize { get; set; } = 12;
    public AssetFileRef Base { get; set; } = new();
    public string Data { get; set; } = "";
    public string DataSha256 { get; set; } = "";
    public AssetFileRef Result { get; set; } = new();
    public long DataSize { get; set; }
    /// <summary>
    /// The builder fills this only for record deltas, with the number of changed records.
    /// </summary>
    public int? RecordCount { get; set; }
}

public sealed class AssetFileRef
{
    public string File { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed record AssetGroupStatus(string PatchId, AssetGroup Group, AssetGroupState State, string? Detail = null)
{
    /// <summary>
    /// A group that still needs building counts as usable; missing or mismatched originals and
    /// errors do not.
    /// </summary>
    public bool Usable => State is AssetGroupState.Ready or AssetGroupState.NeedsBuild;
}

public sealed class AssetPrepareResult
{
    public List<AssetGroupStatus> Groups { get; } = [];

    /// <summary>Path of the file override, or null when there is nothing overridden.</summary>
    public string? FilesOverridePath { get; set; }

    /// <summary>
    /// True when any group marked Required is not usable; optional groups never make this true.
    /// </summary>
    public bool RequiredUnavailable => Groups.Any(g => g.Group.Required && !g.Usable);

    /// <summary>
    /// Joins one entry per group, for example 'core: Ready; extra: BaseMissing (detail)', adding
    /// the parenthesized part only when Detail is set.
    /// </summary>
    public string Describe() => string.Join("; ",
        Groups.Select(g => $"{g.Group.Id}: {g.State}{(g.Detail is null ? "" : $" ({g.Detail})")}"));
}
