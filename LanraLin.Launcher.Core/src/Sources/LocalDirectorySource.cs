/*
 * Serves package files from a local folder. The root is made absolute once, and OpenAsync resolves
 * each relative path under it through SafePath, then opens the file read-only as an asynchronous
 * sequential stream.
 */
using LanraLin.Launcher.Core.IO;

namespace LanraLin.Launcher.Core.Sources;

/// <summary>
/// Package mounted as a local directory: no network involved, same contract
/// as HTTP.
/// </summary>
public sealed class LocalDirectorySource : IPackageSource
{
    private readonly string _root;

    public LocalDirectorySource(string root)
    {
        _root = Path.GetFullPath(root);
    }

    public string Description => "local:" + _root;

    public Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken)
    {
        var absolute = SafePath.Resolve(_root, relativePath);
        // A missing file throws FileNotFoundException naming the normalized relative path, not the
        // absolute one.
        if (!File.Exists(absolute))
            throw new FileNotFoundException($"The package does not contain {SafePath.NormalizeRelative(relativePath)}.");

        Stream stream = new FileStream(absolute, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Task.FromResult(stream);
    }
}
