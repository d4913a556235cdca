/*
 * Produces the packaged delta for one modified client file, plus an AssetOutput that describes it,
 * in one of two forms. The append form first proves the original is a byte-for-byte prefix of the
 * modified file, then writes only the bytes after it. The records form walks two same-sized files
 * in fixed-size steps and writes each differing record with its index. Both forms finish by
 * recording size and SHA-256 for the original, the data file and the modified result, so each
 * stage can later be checked.
 */
using LanraLin.Launcher.Core.IO;

namespace LanraLin.Launcher.Core.Assets;

/// <summary>
/// Build-time pipeline side: compares a CLEAN original against the modified file and
/// produces a minimal delta with an exact operation (append, or fixed-size record
/// replacement). Only the delta is packaged; an existing original is NEVER redistributed.
/// </summary>
public static class AssetPatchBuilder
{
    /// <summary>The modified file is the original plus data at the end.</summary>
    public static async Task<AssetOutput> BuildAppendAsync(string name, string basePath, string modifiedPath,
        string dataOutputPath, string dataRelativePath, CancellationToken cancellationToken = default)
    {
        // An append can only grow the file, so a shorter modified file is rejected before anything
        // is opened or written.
        var baseLength = new FileInfo(basePath).Length;
        if (new FileInfo(modifiedPath).Length < baseLength)
            throw new InvalidDataException($"{name}: the modified file is smaller than the original; it is not an append.");

        Directory.CreateDirectory(Path.GetDirectoryName(dataOutputPath)!);
        await using (var original = Open(basePath))
        await using (var modified = Open(modifiedPath))
        {
            // Besides checking, this leaves the modified stream positioned at baseLength, so the
            // copy below writes only the appended tail; for a 100-byte original and a 130-byte
            // modified file the data file gets 30 bytes, and an equal-size pair yields an empty
            // data file.
            await EnsurePrefixAsync(name, original, modified, baseLength, cancellationToken);
            await using var output = new FileStream(dataOutputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
            await modified.CopyToAsync(output, 1 << 20, cancellationToken);
        }

        // Base is keyed by the original's own file name, while Result takes the output name.
        return new AssetOutput
        {
            Name = name, Operation = AssetOperation.Append,
            Base = await RefAsync(Path.GetFileName(basePath), basePath, cancellationToken),
            Data = dataRelativePath,
            DataSize = new FileInfo(dataOutputPath).Length,
            DataSha256 = await FileHasher.Sha256Async(dataOutputPath, cancellationToken),
            Result = await RefAsync(name, modifiedPath, cancellationToken)
        };
    }

    /// <summary>The modified file has the same size as the original; only fixed-size records change.</summary>
    public static async Task<AssetOutput> BuildRecordsAsync(string name, string basePath, string modifiedPath,
        int recordSize, string dataOutputPath, string dataRelativePath, CancellationToken cancellationToken = default)
    {
        var original = await File.ReadAllBytesAsync(basePath, cancellationToken);
        var modified = await File.ReadAllBytesAsync(modifiedPath, cancellationToken);
        // Equal lengths are required because only in-place replacement is encoded, and only whole
        // records; a 36-byte pair with recordSize 12 holds records 0 to 2.
        if (original.Length != modified.Length || original.Length % recordSize != 0)
            throw new InvalidDataException($"{name}: sizes are incompatible with a record replacement of {recordSize} bytes.");

        Directory.CreateDirectory(Path.GetDirectoryName(dataOutputPath)!);
        var count = 0;
        await using (var output = new FileStream(dataOutputPath, FileMode.Create, FileAccess.Write, FileShare.None))
        await using (var writer = new BinaryWriter(output))
        {
            for (var offset = 0; offset < original.Length; offset += recordSize)
            {
                if (!original.AsSpan(offset, recordSize).SequenceEqual(modified.AsSpan(offset, recordSize)))
                {
                    // Each entry is a little-endian uint record index followed by the new record
                    // bytes, so with recordSize 12 one changed record at offset 12 writes index 1
                    // and then 12 bytes, a 16-byte entry; unchanged records add nothing to the
                    // data file.
                    writer.Write((uint)(offset / recordSize));
                    writer.Write(modified, offset, recordSize);
                    count++;
                }
            }
        }

        return new AssetOutput
        {
            Name = name, Operation = AssetOperation.Records, RecordSize = recordSize, RecordCount = count,
            Base = await RefAsync(Path.GetFileName(basePath), basePath, cancellationToken),
            Data = dataRelativePath,
            DataSize = new FileInfo(dataOutputPath).Length,
            DataSha256 = await FileHasher.Sha256Async(dataOutputPath, cancellationToken),
            Result = await RefAsync(name, modifiedPath, cancellationToken)
        };
    }

    private static async Task EnsurePrefixAsync(string name, Stream original, Stream modified, long length,
        CancellationToken cancellationToken)
    {
        var a = new byte[1 << 20];
        var b = new byte[1 << 20];
        var position = 0L;
        while (position < length)
        {
            // Compares in 1 MiB chunks and shrinks the last chunk to what remains; the position
            // reported on a mismatch is the start of the chunk, which is why the message says the
            // byte is approximate.
            var chunk = (int)Math.Min(a.Length, length - position);
            await original.ReadExactlyAsync(a.AsMemory(0, chunk), cancellationToken);
            await modified.ReadExactlyAsync(b.AsMemory(0, chunk), cancellationToken);
            if (!a.AsSpan(0, chunk).SequenceEqual(b.AsSpan(0, chunk)))
                throw new InvalidDataException($"{name}: the original is not an exact prefix of the modified file (change at byte ~{position}). It cannot be packaged without redistributing original data.");
            position += chunk;
        }
    }

    /// <summary>
    /// Opens read-only with shared read access and a sequential-scan hint, which suits the single
    /// forward pass each stream gets.
    /// </summary>
    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);

    private static async Task<AssetFileRef> RefAsync(string name, string path, CancellationToken cancellationToken) => new()
    {
        File = name, Size = new FileInfo(path).Length, Sha256 = await FileHasher.Sha256Async(path, cancellationToken)
    };
}
