/*
 * Serves package files by HTTP GET beneath a base folder URL and returns each response body as a
 * stream. The constructor accepts only HTTPS, or plain HTTP to a loopback host, and rejects
 * credentials and query strings. It also forces a trailing slash on the base URL. OpenAsync
 * normalizes the relative path through SafePath, escapes it segment by segment, and throws
 * IOException on any non-success status.
 */
using System.Net;

namespace LanraLin.Launcher.Core.Sources;

/// <summary>
/// Package served as static files over HTTPS.
///
/// The base URL is that of the version's <c>content/</c> folder; individual
/// files are resolved underneath it.
/// </summary>
public sealed class HttpPackageSource : IPackageSource
{
    private readonly Uri _baseUri;
    private readonly HttpClient _client;

    public HttpPackageSource(Uri baseUri, HttpClient client)
    {
        if (!string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Query))
            throw new ArgumentException("The package URL cannot contain credentials or parameters.");
        var loopback = baseUri.IsLoopback
                       || (IPAddress.TryParse(baseUri.Host, out var ip) && IPAddress.IsLoopback(ip));
        if (baseUri.Scheme != Uri.UriSchemeHttps
            && !(baseUri.Scheme == Uri.UriSchemeHttp && loopback))
            throw new ArgumentException("Only HTTPS sources are supported (or HTTP on loopback for testing).");

        // The trailing slash keeps the last segment when resolving: content/ plus a.bin gives
        // content/a.bin, while content plus a.bin would give a.bin beside content.
        _baseUri = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        _client = client;
    }

    public string Description => _baseUri.Scheme + "://" + _baseUri.Authority + _baseUri.AbsolutePath;

    public async Task<Stream> OpenAsync(string relativePath, CancellationToken cancellationToken)
    {
        var normalized = IO.SafePath.NormalizeRelative(relativePath);
        // Each segment is escaped on its own so '/' stays a separator, e.g. "files/My App.exe"
        // becomes "files/My%20App.exe".
        var encoded = string.Join('/', normalized.Split('/').Select(Uri.EscapeDataString));

        var response = await _client.GetAsync(new Uri(_baseUri, encoded),
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new IOException($"Descarga fallida ({(int)response.StatusCode}): {normalized}");
        }

        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }
}
