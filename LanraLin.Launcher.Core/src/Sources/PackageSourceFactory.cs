namespace LanraLin.Launcher.Core.Sources;

/// <summary>
/// Builds a source from a location string, without the launcher needing to
/// know the concrete type: it can be an http(s) URL or a local directory path.
/// </summary>
public static class PackageSourceFactory
{
    public static IPackageSource Create(string location, HttpClient? client = null)
    {
        // Only absolute http or https values count as URLs; anything else, including a relative
        // path, becomes a local folder.
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // A client is created when none is passed, with a 30-minute timeout so large package
            // files can finish downloading.
            var httpClient = client ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // The constructor still refuses plain http unless the host is loopback.
            return new HttpPackageSource(uri, httpClient);
        }

        return new LocalDirectorySource(location);
    }
}
