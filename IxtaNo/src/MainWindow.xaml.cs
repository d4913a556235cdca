/*
 * Main window of a WPF launcher. The constructor picks the install root from LANRALIN_ROOT or the
 * default, builds the layout, log and install engine, and loads the config. Once the window has
 * loaded, it checks for a newer launcher, swaps the executable and restarts. Play, Verify and
 * Repair run through RunBusy, which locks the inputs, shows engine progress, refreshes status and
 * reports failures in a message box. SaveConfig writes the typed UO path to disk before each
 * operation and replaces _config, which the package source and the update URL are read from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using LanraLin.Launcher.Core.Config;
using LanraLin.Launcher.Core.Install;
using LanraLin.Launcher.Core.Launch;
using LanraLin.Launcher.Core.Logging;
using LanraLin.Launcher.Core.Manifest;
using LanraLin.Launcher.Core.Sources;
using LanraLin.Launcher.Core.Uo;
using LanraLin.Launcher.Core.Update;

namespace IxtaNo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once in the constructor; the log folder, version directories and root passed to
    /// validation all come from it.
    /// </summary>
    readonly InstallLayout _layout;
    readonly FileLauncherLog _log;
    readonly InstallEngine _engine;
    readonly string _launcherVersion;
    /// <summary>
    /// Not readonly because SaveConfig swaps in a new instance after each save, so later reads see
    /// the saved values.
    /// </summary>
    LauncherConfig _config;

    public MainWindow()
    {
        InitializeComponent();
        var version = typeof(MainWindow).Assembly.GetName().Version!;
        _launcherVersion = $"{version.Major}.{version.Minor}.{version.Build}";
        _layout = new InstallLayout(Environment.GetEnvironmentVariable("LANRALIN_ROOT") ?? InstallLayout.DefaultRoot);
        // Base directories must exist before the log is created, because the log writes into
        // _layout.Logs.
        _layout.EnsureBaseDirectories();
        _log = new FileLauncherLog(_layout.Logs);
        _engine = new InstallEngine(_layout, _log, _launcherVersion);
        _config = LauncherConfig.Load(_layout);
        // ??= fills the path only when the config has none saved; it stays null if there is no
        // candidate.
        _config.UoDirectory ??= UoInstallationValidator.CandidateDirectories().FirstOrDefault();
        _log.Info("Launcher " + _launcherVersion + " started.");
        UoPathBox.Text = _config.UoDirectory ?? "";
        LauncherVersionText.Text = _launcherVersion;
        RefreshStatus();
        // Non-blocking by design: the check must never delay startup; the window is already usable.
        Loaded += async (_, _) => await CheckLauncherUpdateAsync();
    }

    /// <summary>Replaces this executable with a newer release, then restarts. Any failure is non-fatal:
    /// the player still gets the launcher they already have. Opt out with LANRALIN_NO_SELF_UPDATE=1 (dev machines).</summary>
    async Task CheckLauncherUpdateAsync()
    {
        var executable = Environment.ProcessPath;
        // "--updated" is the argument the restart below passes, so the new process prefixes
        // whatever status RefreshStatus already set.
        if (Environment.GetCommandLineArgs().Contains("--updated"))
            StatusText.Text = $"Launcher updated to {_launcherVersion}. {StatusText.Text}";
        if (Environment.GetEnvironmentVariable("LANRALIN_NO_SELF_UPDATE") == "1")
        {
            _log.Info("Launcher self-update skipped: disabled by LANRALIN_NO_SELF_UPDATE.");
            return;
        }
        // The reason CanSelfUpdate gives back is only logged; the launcher keeps running
        // unchanged.
        if (!LauncherSelfUpdater.CanSelfUpdate(executable, out var reason))
        {
            _log.Info($"Launcher self-update skipped: {reason}.");
            return;
        }
        LauncherSelfUpdater.CleanupLeftovers(executable);
        // Kept so a failed update can put the earlier status back.
        var previousStatus = StatusText.Text;
        SetBusy(true);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var updater = new LauncherSelfUpdater(http, _log);
            // A configured URL overrides the default; a malformed string makes the Uri constructor
            // throw, which the catch treats as non-fatal.
            var url = new Uri(_config.LauncherUpdateUrl ?? LauncherSelfUpdater.DefaultReleaseUrl);
            var release = await updater.CheckAsync(url, _launcherVersion);
            // A null release means nothing newer; the finally block still unlocks the controls.
            if (release == null) return;
            StatusText.Text = $"Updating the launcher to {release.Version}…";
            var progress = new Progress<double>(p => Progress.Value = p);
            // The download goes into the executable's own directory, so the swap that follows
            // stays within one directory.
            var newExecutable = await updater.DownloadAsync(release, url, Path.GetDirectoryName(executable)!, progress);
            // After the swap, the same path is started with "--updated" and this process shuts
            // down, so the new build takes over.
            LauncherSelfUpdater.Swap(executable, newExecutable);
            _log.Info($"Launcher replaced by {release.Version}; restarting.");
            Process.Start(new ProcessStartInfo(executable, "--updated") { UseShellExecute = false });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _log.Warn($"Launcher self-update failed; continuing with {_launcherVersion}: {Redactor.Redact(ex.Message)}");
            StatusText.Text = previousStatus;
            Progress.Value = 0;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Recomputed on each read, relative to the launcher's base directory, so a replaced _config
    /// applies at once.
    /// </summary>
    string PackageSourceLocation => _config.ResolvePackageSource(AppContext.BaseDirectory);

    void RefreshStatus()
    {
        var state = _engine.LoadState();
        PackageManifest? manifest = null;
        // An unreadable manifest is logged and then handled like a missing install, which gives
        // the "Not installed" badge.
        try { manifest = _engine.LoadInstalledManifest(state.CurrentVersion); }
        catch (Exception ex) { _log.Error("Installed manifest is unreadable.", ex); }

        PackageVersionText.Text = state.CurrentVersion ?? "Not installed";
        ClassicUoVersionText.Text = Comp("classicuo");
        RazorVersionText.Text = Comp("razor");
        AssetsVersionText.Text = Comp("assets");
        ClientVersionText.Text = manifest?.Compatibility.ClientVersion ?? "—";

        if (manifest is null)
        {
            SetBadge("Not installed", "Warn");
            StatusText.Text = "Press PLAY to install and open the game, or “Verify” to install it now.";
        }
        else
        {
            SetBadge($"Installed · {state.CurrentVersion}", "Ok");
            StatusText.Text = "Ready to play.";
        }
        UpdateUoStatus(manifest);

        // For example, version "7.0.10" with revision "a1b2c3d4e5" shows "7.0.10 · a1b2c3d"; a
        // revision under seven characters is left out, and a missing component or manifest shows a
        // dash.
        string Comp(string id) => manifest?.Components.TryGetValue(id, out var c) == true
            ? c.Version + (c.Revision is { Length: >= 7 } r ? " · " + r[..7] : "")
            : "—";
    }

    void UpdateUoStatus(PackageManifest? manifest = null)
    {
        // Event handlers call this with no argument, so it falls back to the current manifest, and
        // any load failure means null.
        manifest ??= SafeCurrentManifest();
        // With no manifest, the package source is inspected instead, to tell whether the UO files
        // will come with the download.
        var bundled = manifest is not null ? manifest.BundledUoDirectory is not null : LocalPackageBundlesUo();
        UoPickerPanel.Visibility = bundled ? Visibility.Collapsed : Visibility.Visible;
        UoLabelText.Text = bundled ? "Ultima Online files included with UO Dragon" : "Ultima Online Classic installation";
        if (bundled)
        {
            if (manifest is null)
            {
                UoStatusText.Text = "They will be downloaded with LanraLin. No Ultima Online installation is needed.";
                UoStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
                return;
            }
            // The ! relies on a current version existing whenever a manifest was found.
            var state = _engine.LoadState();
            var managedValidation = UoInstallationValidator.Resolve(
                manifest, _layout.VersionDirectory(state.CurrentVersion!), null, _layout.Root).Validation;
            UoStatusText.Text = managedValidation.IsValid
                ? "Installed. No Ultima Online installation is needed."
                : managedValidation.Describe();
            UoStatusText.Foreground = (System.Windows.Media.Brush)FindResource(managedValidation.IsValid ? "Ok" : "Warn");
            return;
        }
        if (manifest is null)
        {
            // With no manifest to compare against, only the folder's existence is checked.
            UoStatusText.Text = Directory.Exists(UoPathBox.Text)
                ? "It will be checked during installation."
                : "Select your legal Ultima Online Classic installation.";
            UoStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            return;
        }
        // The typed path is checked against the manifest's compatibility data, not against the
        // saved config.
        var validation = UoInstallationValidator.Validate(UoPathBox.Text, manifest.Compatibility, _layout.Root);
        UoStatusText.Text = validation.Describe();
        UoStatusText.Foreground = (System.Windows.Media.Brush)FindResource(validation.IsValid ? "Ok" : "Warn");
    }

    bool LocalPackageBundlesUo()
    {
        try
        {
            var source = PackageSourceLocation;
            // Any https source counts as bundling UO without being fetched; a local folder counts
            // only if its manifest.json names a bundled UO directory.
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps) return true;
            var manifestPath = Path.Combine(source, "manifest.json");
            return Directory.Exists(source) && File.Exists(manifestPath)
                && PackageManifest.Parse(File.ReadAllText(manifestPath), true).BundledUoDirectory is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    PackageManifest? SafeCurrentManifest()
    {
        // Every exception is swallowed here, so callers see the same null as a fresh machine.
        try { return _engine.LoadCurrentManifest(); } catch { return null; }
    }

    void SetBadge(string text, string brush)
    {
        // The resource must be a SolidColorBrush, or the cast throws.
        var color = ((System.Windows.Media.SolidColorBrush)FindResource(brush)).Color;
        StateBadgeText.Text = text;
        StateBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(color);
        StateDot.Fill = new System.Windows.Media.SolidColorBrush(color);
        // An alpha of 38 out of 255, about 15%, tints the badge background with the same color as
        // its text.
        StateBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, color.R, color.G, color.B));
    }

    /// <summary>
    /// Saves the config with the typed UO path, so the path persists even if the operation that
    /// follows fails.
    /// </summary>
    LauncherConfig SaveConfig()
    {
        // Every field is copied from _config except UoDirectory, which comes from the box:
        // trimmed, and null when blank or whitespace.
        var config = new LauncherConfig
        {
            ServerHost = _config.ServerHost,
            ServerPort = _config.ServerPort,
            UoDirectory = string.IsNullOrWhiteSpace(UoPathBox.Text) ? null : UoPathBox.Text.Trim(),
            ProfileName = _config.ProfileName,
            PackageSource = _config.PackageSource,
            LauncherUpdateUrl = _config.LauncherUpdateUrl,
        };
        // Saved before the swap, so if Save throws, _config keeps its old value.
        config.Save(_layout);
        _config = config;
        return config;
    }

    IPackageSource Source() => PackageSourceFactory.Create(PackageSourceLocation);

    /// <summary>
    /// Progress&lt;T&gt; captures the UI thread's context when it is created here, so engine
    /// callbacks can update controls directly.
    /// </summary>
    IProgress<InstallProgress> CreateProgress() => new Progress<InstallProgress>(p =>
    {
        // Out-of-range fractions are clamped, for example 1.2 becomes 1.
        Progress.Value = Math.Clamp(p.Fraction, 0, 1);
        StatusText.Text = p.Detail is null ? p.Stage + "…" : $"{p.Stage}: {p.Detail}";
    });

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        await RunBusy(async () =>
        {
            var config = SaveConfig();
            var state = _engine.LoadState();
            // A first install skips the remote check and installs straight away.
            var shouldInstall = state.CurrentVersion is null;
            if (!shouldInstall)
            {
                try
                {
                    var remote = await _engine.LoadRemoteManifestAsync(Source());
                    shouldInstall = PackageUpdatePolicy.RequiresInstall(state.CurrentVersion, remote.PackageVersion);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
                {
                    // Offline players can still use the installed game; anything that can change files must prove a valid update.
                    _log.Warn($"Could not check for an update; {state.CurrentVersion} will be used: {ex.Message}");
                }
            }
            if (shouldInstall)
            {
                StatusText.Text = state.CurrentVersion is null ? "Installing LanraLin for the first time…" : "Updating LanraLin before playing…";
                await _engine.InstallAsync(Source(), new OperationOptions(), CreateProgress());
            }
            var launcher = new GameLauncher(_engine, _log);
            var prepared = await launcher.PrepareAsync(config, false, CreateProgress());
            launcher.Start(prepared);
            Progress.Value = 1;
            // RunBusy is called with refresh false, so RefreshStatus does not overwrite this
            // message.
            StatusText.Text = $"ClassicUO started with Razor → {config.ServerHost}:{config.ServerPort}.";
        }, false);
    }

    async void Verify_Click(object sender, RoutedEventArgs e)
    {
        await RunBusy(async () =>
        {
            var state = _engine.LoadState();
            var manifest = await _engine.LoadRemoteManifestAsync(Source());
            // When no install is needed, the installed files are verified in place instead.
            if (PackageUpdatePolicy.RequiresInstall(state.CurrentVersion, manifest.PackageVersion))
            {
                StatusText.Text = state.CurrentVersion is null
                    ? "Installing LanraLin…"
                    : $"Updating LanraLin from v{state.CurrentVersion} to v{manifest.PackageVersion}…";
                await _engine.InstallAsync(Source(), new OperationOptions(), CreateProgress());
            }
            else await _engine.VerifyAsync(progress: CreateProgress());
            // Null leaves the status that RefreshStatus sets afterwards.
            return null;
        });
    }

    async void Repair_Click(object sender, RoutedEventArgs e)
    {
        await RunBusy(async () =>
        {
            SaveConfig();
            var result = await _engine.RepairAsync(Source(), new OperationOptions(), CreateProgress());
            // The summary replaces the refreshed status and fills the progress bar.
            return result.Summary;
        });
    }

    void ChooseUo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Ultima Online Classic folder",
            InitialDirectory = Directory.Exists(UoPathBox.Text) ? UoPathBox.Text : null,
        };
        if (dialog.ShowDialog(this) == true)
        {
            UoPathBox.Text = dialog.FolderName;
            UpdateUoStatus();
        }
    }

    void UoPathBox_LostFocus(object sender, RoutedEventArgs e) => UpdateUoStatus();

    /// <summary>
    /// Wraps a plain task so that it returns null, with no end message.
    /// </summary>
    Task RunBusy(Func<Task> action, bool refresh = true) => RunBusy(async () => { await action(); return null; }, refresh);

    async Task RunBusy(Func<Task<string?>> action, bool refresh = true)
    {
        SetBusy(true);
        Progress.Value = 0;
        try
        {
            var endMessage = await action();
            // The refresh runs before the end message is applied, so a non-null message wins over
            // the status that RefreshStatus sets.
            if (refresh) RefreshStatus();
            if (endMessage is not null) { StatusText.Text = endMessage; Progress.Value = 1; }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log; the user sees only the redacted message.
            _log.Error("Operation failed.", ex);
            var msg = Redactor.Redact(ex.Message);
            StatusText.Text = msg;
            Progress.Value = 0;
            MessageBox.Show(this, msg, "UO Dragon", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    void SetBusy(bool busy)
    {
        // The path box and Browse button are locked too, because the operations read the UO path
        // through SaveConfig.
        foreach (var b in new UIElement[] { PlayButton, VerifyButton, RepairButton, ChooseUoButton, UoPathBox })
            b.IsEnabled = !busy;
        // Null restores the window's default cursor.
        Cursor = busy ? Cursors.Wait : null;
    }
}
