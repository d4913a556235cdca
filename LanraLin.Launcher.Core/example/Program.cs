// Joins the core the way the window's PLAY button does, without the window:
// install or update, verify, then prepare ClassicUO and print what would be started.
using LanraLin.Launcher.Core.Config;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.Launch;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Sources;

// Anything but exactly three arguments (root, package source, UO folder) prints the usage line and
// exits with code 2, apart from the 1 used for failures below.
if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: <root> <package folder or URL> <UO folder>");
    return 2;
}

try
{
    var version = typeof(Program).Assembly.GetName().Version!;
    var layout = new InstallLayout(args[0]);
    layout.EnsureBaseDirectories();
    var log = new FileLauncherLog(layout.Logs);
    var engine = new InstallEngine(layout, log, $"{version.Major}.{version.Minor}.{version.Build}");

    // The two arguments replace the stored package source and UO folder, and config.json is
    // written back before anything else runs; the UO folder is first made absolute against the
    // current directory.
    var config = LauncherConfig.Load(layout);
    config.PackageSource = args[1];
    config.UoDirectory = Path.GetFullPath(args[2]);
    config.Save(layout);
    // A relative package source is resolved against the current directory here, not the launcher's
    // own folder.
    var source = PackageSourceFactory.Create(config.ResolvePackageSource(Environment.CurrentDirectory));

    var state = engine.LoadState();
    var remote = await engine.LoadRemoteManifestAsync(source);
    // Installs only when nothing is installed or the remote package version is higher; an equal or
    // lower version only prints that it is up to date.
    if (PackageUpdatePolicy.RequiresInstall(state.CurrentVersion, remote.PackageVersion))
        Console.WriteLine((await engine.InstallAsync(source, new OperationOptions())).Summary);
    else
        Console.WriteLine($"LanraLin {state.CurrentVersion} is up to date.");

    // Verification runs whether or not an install just happened.
    Console.WriteLine((await engine.VerifyAsync()).Describe());

    var prepared = await new GameLauncher(engine, log).PrepareAsync(config);
    Console.WriteLine($"Client:      {prepared.ClientExecutable}");
    Console.WriteLine($"Working dir: {prepared.WorkingDirectory}");
    Console.WriteLine($"Arguments:   {string.Join(' ', prepared.Arguments)}");
    Console.WriteLine(prepared.Describe());
    return 0;
}
catch (Exception ex)
{
    // Any failure prints only the redacted message and returns 1.
    Console.Error.WriteLine(Redactor.Redact(ex.Message));
    return 1;
}
