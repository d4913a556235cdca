/*
 * Exercises GameLauncher on a sandbox with an installed package. The tests cover writing
 * ClassicUO's settings file and starting the client with it, and refusing a dry-run preparation or
 * a damaged official plugin. They also build asset patches from a clean and a modified UO file and
 * rebuild them from the player's files. The last test resolves or validates the UO folder, whether
 * bundled or the player's own. Config gives every test the same server and UO folder, which the
 * settings assertions expect.
 */
using System.Text.Json.Nodes;
using LanraLin.Launcher.Core.Assets;
using LanraLin.Launcher.Core.Config;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.Launch;
using LanraLin.Launcher.Core.Manifest;
using LanraLin.Launcher.Core.Uo;

namespace LanraLin.Launcher.Core.Tests;

public class LaunchTests
{
    private static LauncherConfig Config(Sandbox box) => new() { UoDirectory = box.Uo, ServerHost = "localhost", ServerPort = 2600 };

    [Fact]
    public async Task Prepare_WritesClassicUOSettings_KeepsTheClientsOwnKeys_AndStartPassesThem()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        var launcher = new GameLauncher(box.Engine, box.Log);

        var prepared = await launcher.PrepareAsync(Config(box));
        var settings = JsonNode.Parse(File.ReadAllText(prepared.SettingsPath))!.AsObject();
        Assert.Equal("localhost", (string?)settings["ip"]);
        Assert.Equal(2600, (int?)settings["port"]);
        Assert.Equal(box.Uo, (string?)settings["ultimaonlinedirectory"]);
        Assert.Equal("7.0.96.10", (string?)settings["clientversion"]);
        Assert.Equal(box.Layout.UserDataPath("classicuo/Profiles"), (string?)settings["profilespath"]);
        // Plugins appear in load order as paths relative to Data/Plugins, and no files_override is
        // written because this package has no asset patches.
        Assert.Equal(["Guard/Guard.dll", "Razor/Razor.dll"], settings["plugins"]!.AsArray().Select(p => (string?)p));
        Assert.False(settings.ContainsKey("files_override"));

        // A key the client would save itself is added by hand; the second preparation must keep
        // it.
        settings["username"] = "player";
        File.WriteAllText(prepared.SettingsPath, settings.ToJsonString());
        prepared = await launcher.PrepareAsync(Config(box));
        Assert.Equal("player", (string?)JsonNode.Parse(File.ReadAllText(prepared.SettingsPath))!["username"]);

        // The only arguments are -settings and the settings path made relative to the working
        // directory.
        var relative = GameLauncher.ToAsciiRelative(prepared.WorkingDirectory, prepared.SettingsPath);
        Assert.Equal(["-settings", relative], prepared.Arguments);
        await StartAndWaitAsync(launcher, prepared);
        // The sandbox client records its arguments in started.txt, so this proves Start passed
        // them unchanged.
        Assert.Equal("-settings " + relative, File.ReadAllText(Path.Combine(prepared.WorkingDirectory, "started.txt")).Trim());
    }

    /// <summary>Packages carry no file modes, so on Linux the test gives its client script a run bit.</summary>
    internal static async Task StartAndWaitAsync(GameLauncher launcher, LaunchPreparation prepared)
    {
        // Gives the owner read, write and execute rights; Windows needs no mode change.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(prepared.ClientExecutable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var process = launcher.Start(prepared);
        await process.WaitForExitAsync();
    }

    [Fact]
    public async Task Prepare_RefusesADamagedOfficialPlugin_AndADryRunCannotBeStarted()
    {
        using var box = new Sandbox();
        await box.InstallAsync("1.0.0");
        var launcher = new GameLauncher(box.Engine, box.Log);

        // A dry-run preparation writes no settings file, and Start refuses it.
        var dry = await launcher.PrepareAsync(Config(box), dryRun: true);
        Assert.False(File.Exists(dry.SettingsPath));
        Assert.Throws<InvalidOperationException>(() => launcher.Start(dry));

        // Changing a file inside the official Guard plugin makes preparation fail with a message
        // pointing to Repair.
        File.WriteAllText(box.Installed("client/Data/Plugins/Guard/guard.key"), "KEY");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.PrepareAsync(Config(box)));
        Assert.Contains("Use Repair", error.Message);
    }

    [Fact]
    public async Task AssetPatches_AreBuiltFromCleanAndModifiedFiles_AndRebuiltFromThePlayersUoFiles()
    {
        using var box = new Sandbox();
        var work = Directory.CreateDirectory(Path.Combine(box.Dir, "build")).FullName;
        var clean = Path.Combine(box.Uo, "art.mul");
        // Bytes 0 to 47 make four records of 12 bytes each.
        File.WriteAllBytes(clean, [.. Enumerable.Range(0, 48).Select(i => (byte)i)]);
        var modifiedRecords = File.ReadAllBytes(clean);
        // Index 25 falls in bytes 24 to 35, so exactly one record differs.
        modifiedRecords[25] = (byte)'A'; // record 2 of 12 bytes; the deltas stay ASCII for the text-based package helper
        File.WriteAllBytes(Path.Combine(work, "art.mul"), modifiedRecords);
        // The modified tiledata.mul is the player's file with three bytes appended.
        File.WriteAllBytes(Path.Combine(work, "tiledata.mul"), [.. File.ReadAllBytes(Path.Combine(box.Uo, "tiledata.mul")), 1, 2, 3]);

        var records = await AssetPatchBuilder.BuildRecordsAsync("art.mul", clean, Path.Combine(work, "art.mul"), 12,
            Path.Combine(work, "art.delta"), "patch/art.delta");
        var append = await AssetPatchBuilder.BuildAppendAsync("tiledata.mul", Path.Combine(box.Uo, "tiledata.mul"),
            Path.Combine(work, "tiledata.mul"), Path.Combine(work, "tiles.delta"), "patch/tiles.delta");
        // One changed record, and the append patch carries only the three added bytes.
        Assert.Equal(1, records.RecordCount);
        Assert.Equal(16, records.DataSize);
        Assert.Equal(3, append.DataSize);

        var definition = new AssetPatchDefinition { Id = "lanralin", Groups = { new AssetGroup { Id = "art", Outputs = { records, append } } } };
        // The package gains the definition file and both deltas as text entries, with tiles.delta
        // holding the same three bytes.
        await box.Engine.InstallAsync(new Sources.LocalDirectorySource(box.Package("1.0.0", m => m.AssetPatches.Add("patch/assets.json"),
            new()
            {
                ["patch/assets.json"] = definition.ToJson(),
                ["patch/art.delta"] = File.ReadAllText(Path.Combine(work, "art.delta"), System.Text.Encoding.ASCII),
                ["patch/tiles.delta"] = "\u0001\u0002\u0003",
            })), new OperationOptions());

        var prepared = await new GameLauncher(box.Engine, box.Log).PrepareAsync(Config(box));
        // The override file is read as name=path lines, skipping lines that start with '#'.
        var overrides = File.ReadAllLines(prepared.Assets.FilesOverridePath!).Where(l => !l.StartsWith('#'))
            .ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
        // Files rebuilt from the player's UO files equal the modified ones, and settings.json
        // points files_override at the override file.
        Assert.Equal(modifiedRecords, File.ReadAllBytes(overrides["art.mul"]));
        Assert.Equal(File.ReadAllBytes(Path.Combine(work, "tiledata.mul")), File.ReadAllBytes(overrides["tiledata.mul"]));
        Assert.Equal(prepared.Assets.FilesOverridePath, (string?)JsonNode.Parse(File.ReadAllText(prepared.SettingsPath))!["files_override"]);
        Assert.NotEqual(modifiedRecords, File.ReadAllBytes(clean)); // the player's file is untouched

        // A different UO version makes the required group unusable, and PLAY refuses to start.
        File.WriteAllBytes(clean, new byte[48]);
        // A zeroed art.mul no longer matches the hash the required group expects, so preparation
        // throws and names the file.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new GameLauncher(box.Engine, box.Log).PrepareAsync(Config(box)));
        Assert.Contains("art.mul fails SHA-256", error.Message);
    }

    [Fact]
    public void UoCheck_ResolvesTheBundledFolder_OrValidatesThePlayersOutsideTheManagedRoot()
    {
        using var box = new Sandbox();
        var manifest = PackageManifest.Parse(File.ReadAllText(Path.Combine(box.Package("1.0.0"), "manifest.json")));
        var inside = Directory.CreateDirectory(Path.Combine(box.Layout.Root, "uo")).FullName;
        File.Copy(Path.Combine(box.Uo, "tiledata.mul"), Path.Combine(inside, "tiledata.mul"));

        // The sandbox UO folder lies outside the managed root and is accepted.
        Assert.True(UoInstallationValidator.Resolve(manifest, box.Layout.Root, box.Uo, box.Layout.Root).Validation.IsValid);
        // A UO folder inside the managed root is refused outright.
        Assert.Equal("The Ultima Online installation must be outside the folder managed by the launcher.",
            UoInstallationValidator.Validate(inside, manifest.Compatibility, box.Layout.Root).Describe());

        manifest.BundledUoDirectory = "uo";
        // With BundledUoDirectory set and no player folder, the folder under the root is chosen
        // and validates.
        var (directory, validation) = UoInstallationValidator.Resolve(manifest, box.Layout.Root, null, box.Layout.Root);
        Assert.Equal(inside, directory);
        Assert.True(validation.IsValid);

        File.Delete(Path.Combine(inside, "tiledata.mul"));
        // Deleting a required file makes validation name it and point to Repair.
        Assert.EndsWith("(tiledata.mul). Use Repair.", UoInstallationValidator.Resolve(manifest, box.Layout.Root, null, box.Layout.Root).Validation.Describe());
    }
}
