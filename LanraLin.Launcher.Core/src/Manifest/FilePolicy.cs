namespace LanraLin.Launcher.Core.Manifest;

public enum FilePolicy
{
    /// <summary>Verified by size and SHA-256 and replaced by Repair.</summary>
    Verified,
    /// <summary>Edited by the player: carried over on update; only its absence is repaired.</summary>
    Seed
}
