using AlneRio.Core.Domain;
using AlneRio.Core.Metrics;
using Microsoft.Win32.SafeHandles;

namespace AlneRio.Core.FileSystem;

/// <summary>
/// Opens a file or directory with POSIX flags, checks it, then fsyncs it through the shared Flush
/// helper. Modes that don't request a flush return a zero-latency result without touching the disk.
/// </summary>
public sealed class PosixFileFlusher : IFileFlusher
{
    readonly IMonotonicClock _clock;

    public PosixFileFlusher(IMonotonicClock? clock = null)
    {
        // When no clock is passed, the shared system monotonic clock is used.
        _clock = clock ?? SystemMonotonicClock.Shared;
    }

    public FlushResult FlushFile(
        string path,
        DurabilityMode mode,
        long expectedSize)
    {
        if (!DurabilityText.RequestsFlush(mode))
        {
            return new FlushResult(false, 0.0);
        }

        // Only the file name, not the full path, goes into the errors thrown below.
        var name = Path.GetFileName(path);
        // O_NOFOLLOW makes opening a symlink fail instead of following it, and O_NONBLOCK keeps
        // the open from waiting, as on a FIFO.
        using var handle = Posix.Open(
            path,
            Posix.O_RDONLY | Posix.O_NOFOLLOW | Posix.O_NONBLOCK,
            out var openError);
        if (handle.IsInvalid)
        {
            throw new DurabilityError.PartialFileOpenFailed(name, openError).ToException();
        }
        if (!Posix.TryFStat(handle, out var stat, out var statError))
        {
            throw new DurabilityError.PartialFileOpenFailed(name, statError).ToException();
        }
        // Non-regular files are reported as EISDIR for directories and ELOOP for anything else, so
        // callers see a single open-failure kind.
        if (!stat.IsRegularFile)
        {
            throw new DurabilityError.PartialFileOpenFailed(
                name,
                stat.IsDirectory ? Posix.EISDIR : Posix.ELOOP).ToException();
        }
        // The size must match exactly. If 4096 bytes are expected but fstat reports 4000,
        // StagedFileChangedBeforeFlush is thrown carrying both sizes.
        if (stat.Size != expectedSize)
        {
            throw new DurabilityError.StagedFileChangedBeforeFlush(
                name,
                expectedSize,
                stat.Size).ToException();
        }

        return Flush(handle, error => new DurabilityError.FileFlushFailed(name, error));
    }

    public FlushResult FlushDirectory(
        string path,
        DurabilityMode mode)
    {
        if (!DurabilityText.RequestsFlush(mode))
        {
            return new FlushResult(false, 0.0);
        }

        using var handle = Posix.Open(
            path,
            Posix.O_RDONLY | Posix.O_DIRECTORY | Posix.O_NOFOLLOW,
            out var openError);
        if (handle.IsInvalid)
        {
            throw new DurabilityError.ParentDirectoryOpenFailed(path, openError).ToException();
        }

        return Flush(
            handle,
            error => new DurabilityError.ParentDirectoryFlushFailed(path, error));
    }

    /// <summary>
    /// Latency measures only the FSync call. The failure factory turns an errno into the caller's
    /// specific error.
    /// </summary>
    FlushResult Flush(
        SafeFileHandle handle,
        Func<int, DurabilityError> failure)
    {
        var start = _clock.Now;
        var succeeded = Posix.FSync(handle, out var error);
        var latency = _clock.Now - start;
        if (succeeded)
        {
            return new FlushResult(false, latency);
        }

        // These errnos yield a result flagged true with the measured latency instead of an
        // exception.
        var unsupported = error is Posix.EINVAL
            or FileSystemError.EROFS
            or Posix.ENOSYS
            or Posix.EOPNOTSUPP;
        if (unsupported)
        {
            return new FlushResult(true, latency);
        }

        throw failure(error).ToException();
    }

}

/// <summary>
/// Meets the flusher contract without any I/O, always returning a false flag and zero latency.
/// </summary>
public sealed class NoOpFileFlusher : IFileFlusher
{
    public static NoOpFileFlusher Shared { get; } = new();

    public FlushResult FlushFile(string path, DurabilityMode mode, long expectedSize)
    {
        return new FlushResult(false, 0.0);
    }

    public FlushResult FlushDirectory(string path, DurabilityMode mode)
    {
        return new FlushResult(false, 0.0);
    }
}
