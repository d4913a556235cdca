/*
 * Checks a file against an expected size and SHA-256 digest. CheckAsync reports the file as
 * missing, of the wrong size or of the wrong hash, and reads the content only when the size
 * already matches. Digests are produced in lower-case hex and compared ignoring case, so an
 * upper-case expected digest still matches.
 */
using System.Security.Cryptography;

namespace LanraLin.Launcher.Core.IO;

public enum FileCheck
{
    Ok,
    Missing,
    WrongSize,
    WrongHash
}

public static class FileHasher
{
    /// <summary>Lower-case hex SHA-256 of the file's content.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    public static bool HashEquals(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exactly 64 ASCII hex digits of either case; null does not match the pattern and gives false.
    /// </summary>
    public static bool IsValidSha256(string value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>The size is compared first, so a file of the wrong size is never hashed.</summary>
    public static async Task<FileCheck> CheckAsync(string path, long size, string sha256, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return FileCheck.Missing;
        if (info.Length != size) return FileCheck.WrongSize;
        return HashEquals(await Sha256Async(path, cancellationToken), sha256) ? FileCheck.Ok : FileCheck.WrongHash;
    }
}
