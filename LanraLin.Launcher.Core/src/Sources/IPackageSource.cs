namespace LanraLin.Launcher.Core.Sources;

/// <summary>
/// Where a package can be downloaded from. The launcher only knows this
/// abstraction: each release decides whether it is served as a folder on disk
/// (<see cref="LocalDirectorySource"/>) or over HTTPS
/// (<see cref="HttpPackageSource"/>).
/// </summary>
public interface IPackageSource
{
    /// <summary>
    /// Opens a package file by a path relative to its root
    /// (for example <c>files/LanraLin.exe</c>).
    /// </summary>
    Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken);

    /// <summary>Human-readable origin, for diagnostics.</summary>
    string Description { get; }
}
