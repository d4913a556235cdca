/*
 * Test fixtures shared by the core tests. Sandbox builds a temporary directory holding a launcher
 * root, a fake UO folder that contains tiledata.mul, and package folders whose manifests list each
 * file's size and SHA-256. Its install engine runs as launcher version 1.0.0. LoopbackServer picks
 * a free port and answers GET requests from a folder on a background loop until it is disposed.
 * Disposing Sandbox deletes the whole temporary tree.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Manifest;
using LanraLin.Launcher.Core.Sources;

namespace LanraLin.Launcher.Core.Tests;

/// <summary>A launcher root, a UO folder and package folders in a temporary directory.</summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Package-relative paths with forward slashes, as stored in manifests. Tests also use them to
    /// locate installed files.
    /// </summary>
    public const string Client = "client/ClassicUO.exe";
    public const string Razor = "client/Data/Plugins/Razor/Razor.dll";
    public const string Seed = "client/Data/Plugins/Razor/Razor.ini";
    public const string Guard = "client/Data/Plugins/Guard/Guard.dll";
    public const string Data = "client/data.bin";
    public const string Profiles = "client/Data/Plugins/Razor/Profiles";

    public string Dir { get; } = Directory.CreateTempSubdirectory("lanralin-").FullName;
    public InstallLayout Layout { get; }
    public MemoryLauncherLog Log { get; } = new();
    public InstallEngine Engine { get; }
    public string Uo { get; }

    public Sandbox()
    {
        Layout = new InstallLayout(Path.Combine(Dir, "root"));
        // The launcher version "1.0.0" equals the MinimumLauncherVersion that every generated
        // package declares.
        Engine = new InstallEngine(Layout, Log, "1.0.0");
        Uo = Directory.CreateDirectory(Path.Combine(Dir, "uo")).FullName;
        // This file satisfies the one RequiredUoFiles entry that Package adds.
        File.WriteAllText(Path.Combine(Uo, "tiledata.mul"), "tiles");
    }

    /// <summary>
    /// Writes a package folder: every version shares the client, Razor and the official plugin;
    /// data.bin and the seed file change with the version.
    /// </summary>
    public string Package(string version, Action<PackageManifest>? edit = null, Dictionary<string, string>? files = null)
    {
        // A random six-character suffix lets several packages of the same version coexist in one
        // sandbox.
        var dir = Path.Combine(Dir, "pkg-" + version + "-" + Guid.NewGuid().ToString("N")[..6]);
        var content = new Dictionary<string, string>
        {
            [Client] = "#!/bin/sh\necho \"$@\" > started.txt\n",
            [Razor] = "razor",
            [Seed] = "seed " + version,
            [Guard] = "guard",
            ["client/Data/Plugins/Guard/guard.key"] = "key",
            [Data] = "data " + version,
        };
        // Entries in `files` replace or add content before hashing, so the manifest still matches
        // the files on disk.
        foreach (var (path, text) in files ?? []) content[path] = text;

        var manifest = new PackageManifest
        {
            PackageVersion = version,
            MinimumLauncherVersion = "1.0.0",
            ClientExecutable = Client,
            RazorPlugin = Razor,
            GuardPlugin = Guard,
            Components = { ["classicuo"] = new ComponentInfo { Version = "4.0.0", Revision = "abcdef0123" } },
            Preserved = { new PreservedPath { Path = Profiles, UserData = "razor/Profiles" } },
        };
        manifest.Compatibility.RequiredUoFiles.Add("tiledata.mul");
        foreach (var (path, text) in content)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllBytes(Path.Combine(dir, path), bytes);
            manifest.Files.Add(new ManifestFile
            {
                Path = path, Size = bytes.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                Policy = path == Seed ? FilePolicy.Seed : FilePolicy.Verified
            });
        }

        // The edit runs after the file entries are filled and before the manifest is written.
        // Tests can therefore make the manifest disagree with the files on disk.
        edit?.Invoke(manifest);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest.ToJson());
        return dir;
    }

    public async Task<OperationResult> InstallAsync(string version)
        => await Engine.InstallAsync(new LocalDirectorySource(Package(version)), new OperationOptions());

    /// <summary>Full path of a package file in the current version.</summary>
    public string Installed(string path) => SafePath.Resolve(Layout.VersionDirectory(Engine.LoadState().CurrentVersion!), path);

    public void Dispose() => FileSystemOps.DeleteDirectoryTree(Dir);
}

/// <summary>Serves a folder over HTTP on the loopback interface.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _directory;

    public LoopbackServer(string directory)
    {
        _directory = directory;
        // Binding port 0 lets the OS choose a free port. The probe is then released so that
        // HttpListener can register that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        // The serve loop runs in the background, and its task is deliberately discarded.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            // The unescaped request path is joined to the served folder; a request for a file that
            // is not there gets status 404.
            var path = Path.Combine(_directory, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path);
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else context.Response.StatusCode = 404;

            // Closing the response sends it, whether it carries file bytes or a 404.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
