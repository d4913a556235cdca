using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanraLin.Launcher.Core.IO;

/// <summary>
/// File operations the engine relies on: atomic writes, hard links with a copy fallback, folder
/// links (NTFS junctions on Windows, symbolic links elsewhere) and deletes that never follow a link.
/// </summary>
public static class FileSystemOps
{
    public static void WriteAllTextAtomic(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, contents);
        File.Move(temporary, path, overwrite: true);
    }

    public static async Task CopyFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
        await input.CopyToAsync(output, 1 << 20, cancellationToken);
    }

    /// <summary>A hard link where the file system allows one, otherwise a copy.</summary>
    public static async Task LinkOrCopyFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        if (!TryHardLink(source, destination))
            await CopyFileAsync(source, destination, cancellationToken);
    }

    private static bool TryHardLink(string source, string destination)
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? CreateHardLink(destination, source, IntPtr.Zero)
                : link(source, destination) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);

    /// <summary>True for a junction or symbolic link at <paramref name="path"/>, to a file or a folder.</summary>
    public static bool IsReparsePoint(string path)
        => (Directory.Exists(path) ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path)).LinkTarget is not null;

    public static string? GetLinkTarget(string path)
    {
        var target = new DirectoryInfo(path).LinkTarget;
        return target is null ? null : Path.GetFullPath(target, Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    /// <summary>
    /// Copies each file of <paramref name="source"/> that is missing or older below
    /// <paramref name="destination"/>, keeping its last-write time; returns how many were copied.
    /// </summary>
    public static int SyncNewer(string source, string destination)
    {
        if (!Directory.Exists(source)) return 0;
        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            var written = File.GetLastWriteTimeUtc(file);
            if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= written) continue;

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            File.SetLastWriteTimeUtc(target, written);
            copied++;
        }

        return copied;
    }

    /// <summary>Deletes a folder and everything below it; links are removed, never followed.</summary>
    public static void DeleteDirectoryTree(string path)
    {
        if (IsReparsePoint(path))
        {
            DeleteLink(path);
            return;
        }

        if (!Directory.Exists(path)) return;
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            if (IsReparsePoint(entry)) DeleteLink(entry);
            else if (Directory.Exists(entry)) DeleteDirectoryTree(entry);
            else File.Delete(entry);
        }

        Directory.Delete(path);
    }

    private static void DeleteLink(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: false);
        else File.Delete(path);
    }

    /// <summary>A folder link at <paramref name="link"/>: an NTFS junction on Windows (no admin right needed).</summary>
    public static void CreateJunction(string link, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(link))!);
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateSymbolicLink(link, target);
            return;
        }

        var startInfo = new ProcessStartInfo("cmd.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        foreach (var argument in new[] { "/c", "mklink", "/J", link, target }) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new IOException("Could not start cmd to create a junction.");
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new IOException($"Could not create the junction {link}: {error.Trim()}");
    }

    /// <summary>Probes whether a folder link can be created and read through inside <paramref name="directory"/>.</summary>
    public static bool CanTraverseJunctions(string directory)
    {
        var probe = Path.Combine(directory, $".junction-probe-{Guid.NewGuid():N}");
        try
        {
            var target = Path.Combine(probe, "target");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "probe.txt"), "ok");
            var link = Path.Combine(probe, "link");
            CreateJunction(link, target);
            return File.ReadAllText(Path.Combine(link, "probe.txt")) == "ok";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            try { DeleteDirectoryTree(probe); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
