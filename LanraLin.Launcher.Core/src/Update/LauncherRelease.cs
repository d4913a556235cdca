namespace LanraLin.Launcher.Core.Update;

/// <summary>
/// Descriptor published as launcher.json. It only describes the launcher
/// executable itself.
/// </summary>
public sealed class LauncherRelease
{
    /// <summary>
    /// Validate rejects any value other than 1, so a descriptor with a newer schema fails the
    /// update check instead of being read loosely.
    /// </summary>
    public int Schema { get; set; } = 1;

    public string Version { get; set; } = "";

    /// <summary>
    /// URL of the IxtaNo.exe asset.
    /// Absolute or relative to the launcher.json.
    /// </summary>
    public string Url { get; set; } = "";

    public long Size { get; set; }

    /// <summary>
    /// Must pass FileHasher.IsValidSha256; the downloaded file is checked against both this hash
    /// and Size.
    /// </summary>
    public string Sha256 { get; set; } = "";
}
