using System.Net;
using System.Text.Json;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Update;

/// <summary>
/// Autoactualización del IxtaNo.exe. Comprueba, descarga con
/// verificación SHA-256 (FileHasher) y sustituye el exe en ejecución con el
/// truco clásico de .NET sobre Windows: Windows deja RENOMBRAR un exe en uso
/// pero no sobrescribirlo ni borrarlo, así que se renombra el actual a .old
/// y se mueve el descargado a su lugar. El .old se limpia con
/// CleanupLeftovers.
///
/// No aplica cuando dotnet ejecuta el .dll ni en rutas de desarrollo
/// (bin\/obj) o carpetas de solo lectura.
/// </summary>
public sealed class LauncherSelfUpdater
{
    public const string DefaultReleaseUrl = "https://downloads.example/launcher/launcher.json";
    public const string ExecutableName = "IxtaNo.exe";

    /// <summary>
    /// The descriptor body is counted as it is read, so a missing or false Content-Length cannot
    /// get past this 64 KiB cap.
    /// </summary>
    private const int MaxReleaseJsonBytes = 64 * 1024;
    /// <summary>
    /// Upper bound for the announced Size: 1024 * 1024 * 1024 = 1 GiB.
    /// </summary>
    private const long MaxExecutableBytes = 1024L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly ILauncherLog _log;

    public LauncherSelfUpdater(HttpClient client, ILauncherLog log)
    {
        _http = client;
        _log = log;
    }

    /// <summary>
    /// Descriptor remoto si hay una versión POSTERIOR a la actual. Null si
    /// está al día. Lanza ante cualquier fallo (red, JSON inválido, https,
    /// versión mal formada) — el llamador decide si eso es fatal.
    /// </summary>
    public async Task<LauncherRelease?> CheckAsync(Uri releaseUrl, string currentVersion,
                                                   CancellationToken cancellationToken = default)
    {
        // Checked before any request, so an http or credential-bearing URL never reaches the
        // network.
        RequireSecure(releaseUrl);
        using var response = await _http.GetAsync(releaseUrl, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"Launcher update check failed ({(int)response.StatusCode}).");

        // Acotado: NUNCA confiamos en un Content-Length ausente/falso como
        // salvaguarda de tamaño.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new MemoryStream();
        await CopyLimitedAsync(stream, buffer, MaxReleaseJsonBytes, cancellationToken);
        // The body is parsed only after CopyLimitedAsync has bounded it; a JSON "null" body throws
        // rather than returning null.
        var remote = JsonSerializer.Deserialize<LauncherRelease>(buffer.ToArray(), PackageManifest.JsonOptions)
                     ?? throw new InvalidDataException("launcher.json is empty.");
        Validate(remote);

        // Both versions go through SemVer, so a malformed current version also throws instead of
        // counting as up to date.
        var current = SemVer.Parse(currentVersion);
        // Equal or older remote versions return null, which also rules out a downgrade.
        if (SemVer.Parse(remote.Version).CompareTo(current) <= 0)
            return null;

        _log.Info($"Launcher update available: {currentVersion} → {remote.Version}.");
        return remote;
    }

    /// <summary>
    /// Descarga el exe verificándolo contra el descriptor ANTES de tocar
    /// nada en disco fuera de <paramref name="directory"/>/<c>*.download</c>
    /// (temporal dedicado, no el IxtaNo.exe corriendo).
    /// </summary>
    public async Task<string> DownloadAsync(LauncherRelease release, Uri releaseUrl, string directory,
                                            IProgress<double>? progress = null,
                                            CancellationToken cancellationToken = default)
    {
        Validate(release);
        // Relative Url values resolve against the descriptor address and must still pass the HTTPS
        // rule.
        var executableUrl = ResolveExecutableUrl(release, releaseUrl);
        var target = Path.Combine(directory, ExecutableName + ".download");
        // Clears any leftover from an earlier attempt, because the FileStream below uses CreateNew
        // and would fail if the file existed.
        File.Delete(target);

        // Any failure, including cancellation, deletes the partial .download file before
        // rethrowing.
        try
        {
            // The response and file are disposed by the end of this block, so the file is closed
            // before it is hashed.
            using (var response = await _http.GetAsync(executableUrl, HttpCompletionOption.ResponseHeadersRead,
                       cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                    throw new IOException($"Launcher download failed ({(int)response.StatusCode}).");

                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    1024 * 1024, FileOptions.Asynchronous);
                var buffer = new byte[1024 * 1024];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    // Stops as soon as the stream passes the announced size, so an oversized body
                    // never fills the disk.
                    if (total > release.Size)
                        throw new InvalidDataException("The downloaded launcher is larger than announced.");
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Size is always above zero after Validate, so this ratio never divides by
                    // zero.
                    progress?.Report((double)total / release.Size);
                }
            }

            // The full hash check also catches a body shorter than announced, which the loop above
            // lets through.
            var check = await FileHasher.CheckAsync(target, release.Size, release.Sha256, cancellationToken);
            if (check != FileCheck.Ok)
                throw new InvalidDataException($"The downloaded launcher failed verification ({check}).");

            return target;
        }
        catch
        {
            TryDelete(target);
            throw;
        }
    }

    /// <summary>
    /// Sustituye <paramref name="currentExe"/> por <paramref name="downloaded"/>
    /// con un rename cruzado reversible (Windows deja renombrar un exe en uso).
    /// NO comprueba firma ni versión: el llamador debe haberlas verificado antes.
    /// </summary>
    public static void Swap(string currentExe, string downloaded)
    {
        var old = currentExe + ".old";
        // An old file left by an earlier swap would make the rename below fail.
        TryDelete(old);
        // Renaming is allowed on a running exe while overwriting or deleting it is not, so the
        // current exe is moved aside first.
        File.Move(currentExe, old);
        try
        {
            File.Move(downloaded, currentExe);
        }
        catch
        {
            // Puts the original back so a failed move never leaves the folder without the
            // launcher.
            File.Move(old, currentExe);
            throw;
        }
    }

    /// <summary>
    /// Meant for the next start; deletions that fail are ignored, so a locked .old stays until a
    /// later run.
    /// </summary>
    public static void CleanupLeftovers(string currentExe)
    {
        TryDelete(currentExe + ".old");
        TryDelete(Path.Combine(Path.GetDirectoryName(currentExe) ?? ".", ExecutableName + ".download"));
    }

    /// <summary>
    /// Solo el .exe real del producto se reemplaza a sí mismo: nunca con
    /// dotnet ejecutando el .dll ni en carpetas bin/obj de desarrollo o sin
    /// escritura (razón explícita en <paramref name="reason"/>).
    /// </summary>
    public static bool CanSelfUpdate(string? processPath, out string reason)
    {
        if (string.IsNullOrEmpty(processPath)
            || !string.Equals(Path.GetFileName(processPath), ExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            reason = "not running as IxtaNo.exe";
            return false;
        }

        var directory = Path.GetDirectoryName(processPath)!;
        // Any bin or obj segment anywhere in the path counts, e.g.
        // C:\x\bin\Release\IxtaNo.exe.
        if (directory.Split(Path.DirectorySeparatorChar)
            .Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase)
                      || part.Equals("obj", StringComparison.OrdinalIgnoreCase)))
        {
            reason = "development build";
            return false;
        }

        // Comprobación real de escritura: se crea y se borra un fichero de prueba.
        try
        {
            // A random name keeps concurrent probes from clashing and never touches a real file.
            var probe = Path.Combine(directory, $".lanralin-write-test-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, ReadOnlySpan<byte>.Empty);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = "the launcher folder is read-only";
            return false;
        }

        reason = "";
        return true;
    }

    public static Uri ResolveExecutableUrl(LauncherRelease release, Uri releaseUrl)
    {
        var resolved = new Uri(releaseUrl, release.Url);
        RequireSecure(resolved);
        return resolved;
    }

    private static void Validate(LauncherRelease release)
    {
        if (release.Schema != 1)
            throw new InvalidDataException($"Unsupported launcher.json schema {release.Schema}.");
        if (!SemVer.TryParse(release.Version, out _))
            throw new InvalidDataException("launcher.json has an invalid version.");
        if (string.IsNullOrWhiteSpace(release.Url)
            || release.Size <= 0 || release.Size > MaxExecutableBytes
            || !FileHasher.IsValidSha256(release.Sha256))
            throw new InvalidDataException("launcher.json is incomplete (url, size or sha256).");
    }

    private static void RequireSecure(Uri url)
    {
        var loopback = url.IsLoopback
                       || (IPAddress.TryParse(url.Host, out var ip) && IPAddress.IsLoopback(ip));
        if (!string.IsNullOrEmpty(url.UserInfo)
            || (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && loopback)))
            throw new InvalidDataException("Launcher updates are only downloaded over HTTPS.");
    }

    private static async Task CopyLimitedAsync(Stream source, Stream destination, int limit,
                                               CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Checks before writing, so the buffer never holds more than the limit.
            if (destination.Length + read > limit)
                throw new InvalidDataException("launcher.json is too large.");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; anything else still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
