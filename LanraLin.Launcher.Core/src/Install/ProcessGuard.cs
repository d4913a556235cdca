using System.ComponentModel;
using System.Diagnostics;
using LanraLin.Launcher.Core.IO;
using LanraLin.Launcher.Core.Manifest;

namespace LanraLin.Launcher.Core.Install;

public sealed class ClientRunningException()
    : InvalidOperationException("ClassicUO is running from this LanraLin version: close it first, then try again.");

public sealed class LauncherTooOldException(string required, string current)
    : InvalidOperationException($"This LanraLin package needs launcher {required} or newer; this launcher is {current}. Update the launcher.");

public static class ProcessGuard
{
    /// <summary>True when a running process's executable lies inside <paramref name="directory"/>.</summary>
    public static bool IsClientRunningUnder(string directory)
    {
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                string? path;
                // Processes of other users or already gone cannot be read, and are skipped.
                try { path = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { continue; }

                if (path is not null && SafePath.IsInside(path, directory)) return true;
            }

            return false;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }
}

public static class PackageUpdatePolicy
{
    /// <summary>True when nothing is installed or the package is newer than the installed version.</summary>
    public static bool RequiresInstall(string? installedVersion, string packageVersion)
        => installedVersion is null || SemVer.Parse(packageVersion) > SemVer.Parse(installedVersion);
}
