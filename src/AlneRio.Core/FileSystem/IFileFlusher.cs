using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

/// <summary>The outcome of trying to make something durable on disk.</summary>
/// <param name="Unsupported">The filesystem could not do it: recorded for operator attention, never asserted as safe.</param>
/// <param name="Seconds">How long the call took.</param>
public sealed record FlushResult(bool Unsupported, double Seconds);

/// <summary>
/// Forces file data and directory entries onto stable media — the durability module.
/// </summary>
/// <remarks>
/// <para>
/// A seam so the sandbox can program every durability failure without a second filesystem implementation: a
/// <c>FaultInjectingFlusher</c> wraps another flusher and can fail, report a flush as unsupported or claim
/// one succeeded without acting.
/// </para>
/// <para>
/// Nothing that calls this may swallow a result: a flush that did nothing is reported as
/// <see cref="FlushResult.Unsupported"/> so the run can warn about it without understating the outcome.
/// </para>
/// </remarks>
public interface IFileFlusher
{
    /// <summary>
    /// Forces a file's data onto stable media.
    /// </summary>
    /// <param name="path">An existing file.</param>
    /// <param name="mode">Whether the destination filesystem can be trusted to make this durable.</param>
    /// <param name="expectedSize">The destination's size as the caller last saw it.</param>
    /// <returns>Whether the platform could do it, recorded for the report rather than asserted as safe.</returns>
    /// <exception cref="IOException">The exception wrapping an ordinary <see cref="DurabilityError.FileFlushFailed"/>.</exception>
    FlushResult FlushFile(string path, DurabilityMode mode, long expectedSize);

    /// <summary>
    /// Forces a directory's <em>entries</em> onto stable media — the step that makes a rename survive power loss.
    /// </summary>
    /// <returns>Whether the platform could do it, recorded for the report rather than asserted as safe.</returns>
    /// <exception cref="IOException">The exception wrapping an ordinary <see cref="DurabilityError.ParentDirectoryFlushFailed"/>.</exception>
    FlushResult FlushDirectory(string path, DurabilityMode mode);
}
