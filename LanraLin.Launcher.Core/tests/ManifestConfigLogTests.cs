/*
 * Tests manifest parsing and validation, semantic-version ordering, config persistence, the
 * setting checks run before launch, and log redaction. Manifest tests start from the manifest.json
 * of a Sandbox package, which is known to be valid. They either round-trip it or swap one fragment
 * so that exactly one rule breaks.
 */
using LanraLin.Launcher.Core.Config;
using LanraLin.Launcher.Core.Launch;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Tests;

public class ManifestConfigLogTests
{
    [Fact]
    public void Manifest_IsReadValidatedAndWrittenBack()
    {
        using var box = new Sandbox();
        var json = File.ReadAllText(Path.Combine(box.Package("1.0.0"), "manifest.json"));
        // The policy is serialized as the lowercase string "seed".
        Assert.Contains("\"policy\": \"seed\"", json);

        var manifest = PackageManifest.Parse(json);
        // A round trip through ToJson and Parse must keep the policies and file hashes unchanged.
        var again = PackageManifest.Parse(manifest.ToJson());
        // The lookup uses backslashes while the manifest stores forward slashes, so FindFile
        // matches paths regardless of separator.
        Assert.Equal(FilePolicy.Seed, again.FindFile(@"client\Data\Plugins\Razor\Razor.ini")!.Policy);
        Assert.Equal(manifest.Files.Select(f => f.Sha256), again.Files.Select(f => f.Sha256));
        // The key path is derived from the guard plugin's path: that plugin's folder plus
        // guard.key.
        Assert.Equal("client/Data/Plugins/Guard/guard.key", ManifestValidator.GuardKeyPath(manifest.GuardPlugin!));
    }

    /// <summary>
    /// Each case replaces `from` with `to`. The cases are a path climbing out with '..', a second
    /// entry for the client written with a backslash, guard.key moved out of the Guard folder,
    /// razorPlugin removed, and a one-part version.
    /// </summary>
    [Theory]
    [InlineData("\"path\": \"client/data.bin\"", "\"path\": \"../data.bin\"", "'..'")]
    [InlineData("\"path\": \"client/data.bin\"", "\"path\": \"client\\\\ClassicUO.exe\"", "Duplicate file")]
    [InlineData("\"path\": \"client/Data/Plugins/Guard/guard.key\"", "\"path\": \"client/guard.key\"", "guard.key")]
    [InlineData("\"razorPlugin\": \"client/Data/Plugins/Razor/Razor.dll\",", "", "Razor CE")]
    [InlineData("\"packageVersion\": \"1.0.0\"", "\"packageVersion\": \"1\"", "Invalid package version")]
    public void Manifest_RefusesAnUnsafeOrIncompletePackage(string from, string to, string message)
    {
        using var box = new Sandbox();
        var json = File.ReadAllText(Path.Combine(box.Package("1.0.0"), "manifest.json"));
        // This guard makes the test fail if the fragment is absent; otherwise Replace would change
        // nothing and the case would prove nothing.
        Assert.Contains(from, json);
        var error = Assert.Throws<InvalidDataException>(() => PackageManifest.Parse(json.Replace(from, to)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void SemVer_OrdersPreReleasesBeforeTheRelease()
    {
        // A pre-release sorts before its release, and a missing patch number compares equal to
        // zero, so 1.2 equals 1.2.0.
        Assert.True(SemVer.Parse("1.0.0-rc.1") < SemVer.Parse("1.0.0"));
        Assert.True(SemVer.Parse("1.0.0") < SemVer.Parse("1.0.1"));
        Assert.Equal(0, SemVer.Parse("1.2").CompareTo(SemVer.Parse("1.2.0")));
        // A version that has both a pre-release tag and build metadata is rejected by TryParse.
        Assert.False(SemVer.TryParse("1.0.0-rc+1", out _));
    }

    [Fact]
    public async Task Config_IsSavedAndLoaded_ResolvesItsSource_AndABadSettingStopsTheLaunch()
    {
        using var box = new Sandbox();
        new LauncherConfig { ServerHost = "play.localhost", ServerPort = 2600, UoDirectory = box.Uo, ProfileName = "main" }.Save(box.Layout);
        var loaded = LauncherConfig.Load(box.Layout);
        Assert.Equal(("play.localhost", 2600, box.Uo, "main"), (loaded.ServerHost, loaded.ServerPort, loaded.UoDirectory, loaded.ProfileName));

        // The default source resolves to a "package" folder under the given base directory. A URL
        // or an absolute path set as the source is returned unchanged.
        Assert.Equal(Path.Combine(box.Dir, "package"), loaded.ResolvePackageSource(box.Dir));
        loaded.PackageSource = "https://downloads.localhost/lanralin/";
        Assert.Equal("https://downloads.localhost/lanralin/", loaded.ResolvePackageSource(box.Dir));
        loaded.PackageSource = box.Uo;
        Assert.Equal(box.Uo, loaded.ResolvePackageSource(box.Dir));

        await box.InstallAsync("1.0.0");
        var launcher = new GameLauncher(box.Engine, box.Log);
        // 70000 is above 65535, the highest TCP port, so PrepareAsync must reject it and name
        // serverPort in the message.
        var port = await Assert.ThrowsAsync<InvalidDataException>(() => launcher.PrepareAsync(new LauncherConfig { UoDirectory = box.Uo, ServerPort = 70000 }));
        Assert.Contains("serverPort", port.Message);
        // A profile name containing ".." is rejected with a message that names profileName.
        var profile = await Assert.ThrowsAsync<InvalidDataException>(() => launcher.PrepareAsync(new LauncherConfig { UoDirectory = box.Uo, ProfileName = "../x" }));
        Assert.Contains("profileName", profile.Message);
    }

    [Fact]
    public void Log_WritesADailyFileWithSecretsRedacted()
    {
        using var box = new Sandbox();
        var log = new FileLauncherLog(box.Layout.Logs);
        string? raised = null;
        log.MessageLogged += line => raised = line;

        // The message carries a password, credentials inside a URL, and an exception text holding
        // a token, and each must be masked.
        log.Error("Login failed password=hunter2 via https://user:pw@downloads.localhost/x", new IOException("token: abc123"));

        var text = File.ReadAllText(log.CurrentFile);
        // Credentials in a URL are replaced up to the '@', and the exception is appended after " |
        // " as its type name and message.
        Assert.Contains("[ERROR] Login failed password=*** via https://***@downloads.localhost/x | IOException: token: ***", text);
        Assert.DoesNotContain("hunter2", text);
        // The MessageLogged event receives the redacted line too, not the raw message.
        Assert.DoesNotContain("pw@", raised);
    }
}
