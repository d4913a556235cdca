/*
 * Tests the launcher's self-update path against a local HTTP server. A helper publishes a release
 * folder holding an executable and a launcher.json whose size and SHA-256 match the executable's
 * bytes. One test checks for an update, downloads it and swaps the executable. The other expects
 * refusal of a plain-HTTP, non-loopback URL and of a download whose bytes no longer match the
 * published hash.
 */
using System.Security.Cryptography;
using System.Text;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Update;

namespace LanraLin.Launcher.Core.Tests;

public class LauncherSelfUpdaterTests
{
    /// <summary>
    /// Url is the bare file name "IxtaNo.exe", which sits beside launcher.json in the folder that
    /// the loopback server serves.
    /// </summary>
    private static (string Dir, LauncherRelease Release) Publish(Sandbox box, string version, string body)
    {
        var dir = Directory.CreateDirectory(Path.Combine(box.Dir, "release-" + version)).FullName;
        var bytes = Encoding.UTF8.GetBytes(body);
        File.WriteAllBytes(Path.Combine(dir, "IxtaNo.exe"), bytes);
        var release = new LauncherRelease { Version = version, Url = "IxtaNo.exe", Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        File.WriteAllText(Path.Combine(dir, "launcher.json"), System.Text.Json.JsonSerializer.Serialize(release, Manifest.PackageManifest.JsonOptions));
        return (dir, release);
    }

    [Fact]
    public async Task SelfUpdate_ChecksDownloadsAndSwapsTheExecutable()
    {
        using var box = new Sandbox();
        using var server = new LoopbackServer(Publish(box, "1.1.0", "new launcher").Dir);
        using var http = new HttpClient();
        var updater = new LauncherSelfUpdater(http, NullLauncherLog.Instance);
        var url = new Uri(server.BaseUri, "launcher.json");
        // When the running version equals the published one, CheckAsync returns null, so no update
        // is offered.
        Assert.Null(await updater.CheckAsync(url, "1.1.0"));

        var release = await updater.CheckAsync(url, "1.0.0");
        var installDir = Directory.CreateDirectory(Path.Combine(box.Dir, "app")).FullName;
        var exe = Path.Combine(installDir, "IxtaNo.exe");
        File.WriteAllText(exe, "old launcher");
        var downloaded = await updater.DownloadAsync(release!, url, installDir);
        // After Swap, the executable path holds the downloaded bytes and the previous executable
        // remains beside it with ".old" appended.
        LauncherSelfUpdater.Swap(exe, downloaded);

        Assert.Equal("new launcher", File.ReadAllText(exe));
        Assert.Equal("old launcher", File.ReadAllText(exe + ".old"));
        // CleanupLeftovers deletes the ".old" copy, so only the executable is left in the install
        // folder.
        LauncherSelfUpdater.CleanupLeftovers(exe);
        Assert.Equal([exe], Directory.GetFiles(installDir));
    }

    [Fact]
    public async Task SelfUpdate_RefusesPlainHttpOffLoopback_AndDeletesADownloadThatFailsItsHash()
    {
        using var box = new Sandbox();
        var (dir, release) = Publish(box, "1.1.0", "new launcher");
        using var server = new LoopbackServer(dir);
        using var http = new HttpClient();
        var updater = new LauncherSelfUpdater(http, NullLauncherLog.Instance);
        // The URL is plain http on a host that is not loopback, and CheckAsync must throw
        // InvalidDataException for it.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.CheckAsync(new Uri("http://updates.invalid/launcher.json"), "1.0.0"));

        // "NEW LAUNCHER" has the same 12 UTF-8 bytes as "new launcher", so the size still matches
        // and only the SHA-256 check can reject it.
        File.WriteAllText(Path.Combine(dir, "IxtaNo.exe"), "NEW LAUNCHER");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(release, new Uri(server.BaseUri, "launcher.json"), box.Dir));
        Assert.Contains("WrongHash", error.Message);
        // A download that fails its hash must not leave its ".download" file in the target folder.
        Assert.False(File.Exists(Path.Combine(box.Dir, "IxtaNo.exe.download")));
    }
}
