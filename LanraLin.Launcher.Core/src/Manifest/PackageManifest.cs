/*
 * Defines the JSON shape of a package manifest and the SemVer type used for its version fields.
 * Parse deserializes with the shared JsonOptions, then runs ManifestValidator.Validate, which
 * normalizes paths in place, and by default ValidatePolicy. ToJson writes the manifest back with
 * the same options. SemVer reads major.minor with an optional build, revision and "-suffix". In
 * ordering, a missing part counts as zero, and a suffixed version comes before the same plain one.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanraLin.Launcher.Core.Manifest;

public sealed class PackageManifest
{
    public const int CurrentSchema = 1;
    public int Schema { get; set; } = CurrentSchema;
    public string Product { get; set; } = "LanraLin";
    public string PackageVersion { get; set; } = "0.0.0";
    public DateTimeOffset CreatedUtc { get; set; }
    public string Channel { get; set; } = "dev";
    public string MinimumLauncherVersion { get; set; } = "0.0.0";
    public CompatibilityInfo Compatibility { get; set; } = new();
    public Dictionary<string, ComponentInfo> Components { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string ClientExecutable { get; set; } = "client/ClassicUO.exe";
    public string? RazorPlugin { get; set; }
    public string? GuardPlugin { get; set; }
    public string? BundledUoDirectory { get; set; }
    public List<ManifestFile> Files { get; set; } = [];
    public List<PreservedPath> Preserved { get; set; } = [];
    public List<string> AssetPatches { get; set; } = [];

    /// <summary>
    /// Built once and shared by Parse and ToJson, so reading and writing use the same naming.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    /// <summary>
    /// Names are camelCase and matched case-insensitively on read; nulls are left out when writing;
    /// comments and trailing commas are accepted.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // Enums are written and read as strings with the same camelCase
        // policy as the rest of the manifest.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>
    /// requirePolicy false skips ValidatePolicy, so manifests without Razor or the guard plugin can
    /// still be read; JSON "null" deserializes to null and throws.
    /// </summary>
    public static PackageManifest Parse(string json, bool requirePolicy = true)
    {
        var manifest = JsonSerializer.Deserialize<PackageManifest>(json, JsonOptions)
                       ?? throw new InvalidDataException("The manifest is empty.");
        ManifestValidator.Validate(manifest);
        if (requirePolicy)
            ManifestValidator.ValidatePolicy(manifest);
        return manifest;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public ManifestFile? FindFile(string relativePath)
        => Files.FirstOrDefault(f => string.Equals(f.Path, relativePath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
}

public sealed class CompatibilityInfo
{
    public string ClientVersion { get; set; } = "7.0.96.10";
    public string MinimumClientVersion { get; set; } = "7.0.96.10";
    public string Platform { get; set; } = "win-x64";
    public List<string> RequiredUoFiles { get; set; } = [];
    /// <summary>
    /// Value for ClassicUO's maps_layouts setting.
    /// </summary>
    public string MapsLayouts { get; set; } = "";
}

public sealed class ComponentInfo
{
    public string Version { get; set; } = "";
    public string? Revision { get; set; }
    public string? Repository { get; set; }
    public string? Upstream { get; set; }
    public string? License { get; set; }
    public string? SourceArchive { get; set; }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Component { get; set; } = "package";
    public FilePolicy Policy { get; set; }
    /// <summary>
    /// Entries are required unless the JSON sets this to false.
    /// </summary>
    public bool Required { get; set; } = true;
    /// <summary>
    /// Origin of the content in the extracted package, when it is different
    /// from <see cref="Path"/>.
    /// </summary>
    public string? Source { get; set; }

    [JsonIgnore]
    public string SourcePath => string.IsNullOrWhiteSpace(Source) ? Path : Source!;
}

public sealed class PreservedPath
{
    public string Path { get; set; } = "";
    public string UserData { get; set; } = "";
    public string? Description { get; set; }
}

public readonly record struct SemVer(Version Numeric, string Suffix) : IComparable<SemVer>
{
    public static bool TryParse(string? value, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Splits at the first '-'; "1.2.3-alpha.1" gives core "1.2.3" and suffix "alpha.1", and a
        // trailing "1.0-" gives an empty suffix that compares like no suffix.
        var suffixAt = value.IndexOf('-');
        var core = suffixAt < 0 ? value : value[..suffixAt];
        var suffix = suffixAt < 0 ? "" : value[(suffixAt + 1)..];
        // The core needs at least major.minor, so "1" is rejected.
        if (!Version.TryParse(core, out var numeric) || core.Count(c => c == '.') < 1)
            return false;
        // Ordinal comparison can only sort dot-separated identifier suffixes
        // such as alpha.1; reject punctuation it cannot sort predictably.
        if (suffix.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.'))
            return false;
        version = new SemVer(numeric, suffix);
        return true;
    }

    public static SemVer Parse(string value)
        => TryParse(value, out var version) ? version : throw new FormatException("Invalid version: " + value);

    public int CompareTo(SemVer other)
    {
        var n = Normalize(Numeric).CompareTo(Normalize(other.Numeric));
        if (n != 0) return n;
        // A plain version beats a suffixed one, so 1.0.0-beta < 1.0.0; suffixes compare ordinally,
        // so "alpha.10" sorts before "alpha.2".
        if (Suffix.Length == 0 && other.Suffix.Length == 0) return 0;
        if (Suffix.Length == 0) return 1;
        if (other.Suffix.Length == 0) return -1;
        return string.CompareOrdinal(Suffix, other.Suffix);
    }

    private static Version Normalize(Version v) => new(
        v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;
    public static bool operator <=(SemVer a, SemVer b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SemVer a, SemVer b) => a.CompareTo(b) >= 0;
    /// <summary>
    /// Prints Numeric as it was parsed, so "1.2" stays "1.2" and is not padded to four parts.
    /// </summary>
    public override string ToString() => Suffix.Length == 0 ? Numeric.ToString() : $"{Numeric}-{Suffix}";
}
