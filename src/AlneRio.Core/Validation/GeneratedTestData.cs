using System;
using System.IO;
using System.Text;
using AlneRio.Core.FileSystem;
using static AlneRio.Core.FileSystem.Posix;
using PStat = AlneRio.Core.FileSystem.Posix.Stat;

namespace AlneRio.Core.Validation;

/// <summary>Test data writers built on a 1 MiB block of pseudo-random bytes,
/// generated once.</summary>
internal static class GeneratedTestData
{
    private static byte[] MakeBlock()
    {
        const int blockSize = 1048576;
        var block = new byte[blockSize];
        // A fixed seed makes the block the same on every run.
        ulong seed = 0x2545F4914F6CDD1DUL;
        for (int i = 0; i < block.Length; i++)
        {
            // This is a 64-bit linear congruential step, and ulong arithmetic wraps modulo 2^64.
            // The byte is taken from above bit 32 because the low bits of this kind of generator
            // cycle quickly.
            seed = seed * 6364136223846793005UL + 1442695040888963407UL;
            block[i] = (byte)(seed >> 33);
        }
        return block;
    }

    private static readonly byte[] Block = MakeBlock();

    /// <summary>Write <paramref name="bytes"/> of block data to <paramref name="path"/>.</summary>
    public static void WriteFile(string path, long bytes)
    {
        // CreateNew throws if the path exists, so an existing file is never overwritten. A buffer
        // size of 0 turns off FileStream's own buffering.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0);
        long remaining = bytes;
        while (remaining > 0)
        {
            // 2.5 MiB is written as 1 MiB, then 1 MiB, then 0.5 MiB. Zero or negative bytes leave
            // an empty file.
            int chunk = (int)Math.Min(remaining, Block.Length);
            stream.Write(Block, 0, chunk);
            remaining -= chunk;
        }
    }

    /// <summary>A sparse file: <paramref name="dataBytes"/> of real data at the START
    /// and again at the END, with a hole between. Returns whether less than half of
    /// the logical size ended up allocated.</summary>
    public static bool WriteSparseFile(string path, long logicalBytes, int dataBytes)
    {
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0))
        {
            // dataBytes must fit in Block. With 16 MiB logical and 64 KiB of data, the second copy
            // starts at 16 MiB − 64 KiB.
            stream.Write(Block, 0, dataBytes);
            // Extending the length writes nothing, and that is what leaves the hole.
            stream.SetLength(logicalBytes);
            stream.Seek(logicalBytes - dataBytes, SeekOrigin.Begin);
            stream.Write(Block, 0, dataBytes);
            // The data reaches the disk before AllocatedSize reads the block count.
            stream.Flush(true);
        }
        long? allocated = AllocatedSize(path);
        // An allocation that cannot be read counts as not sparse.
        return allocated != null && allocated.Value < logicalBytes / 2;
    }

    public static void WriteAttribute(string path, string name, string contents)
    {
        if (!SetAttribute(path, name, Encoding.UTF8.GetBytes(contents), out int err))
            throw FileSystemError.Create(err, "setxattr", path);
    }

    /// <summary>Bytes actually allocated to <paramref name="path"/> (stat st_blocks
    /// × 512), or null if unavailable.</summary>
    public static long? AllocatedSize(string path)
        => TryStat(path, false, out PStat st, out _) ? st.Blocks * 512L : null;
}
