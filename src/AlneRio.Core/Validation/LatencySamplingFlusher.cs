using System.Collections.Generic;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Metrics;

namespace AlneRio.Core.Validation;

/// <remarks>Wraps another flusher and records how long each flush takes. Flushes
/// may arrive from more than one thread, so the list is lock-guarded. Only flushes
/// whose durability mode requests a flush are recorded.</remarks>
public sealed class LatencySamplingFlusher(IFileFlusher wrapped, IMonotonicClock? clock = null) : IFileFlusher
{
    private IFileFlusher _wrapped = wrapped;
    private readonly IMonotonicClock _clock = clock ?? SystemMonotonicClock.Shared;
    private readonly object _lock = new();
    private readonly List<double> _samples = [];

    /// <summary>Flush latencies (seconds) captured so far.</summary>
    public LatencyDistribution Distribution()
    {
        // This is a copy, so later samples do not change a distribution already handed out.
        lock (_lock) return new LatencyDistribution([.. _samples]);
    }

    public FlushResult FlushFile(string path, DurabilityMode mode, long expectedSize)
    {
        double t0 = _clock.Now;
        FlushResult result = _wrapped.FlushFile(path, mode, expectedSize);
        // Only the wrapped call is timed. If it throws, nothing is recorded.
        Record(_clock.Now - t0, mode);
        return result;
    }

    public FlushResult FlushDirectory(string path, DurabilityMode mode)
    {
        double t0 = _clock.Now;
        FlushResult result = _wrapped.FlushDirectory(path, mode);
        Record(_clock.Now - t0, mode);
        return result;
    }

    private void Record(double seconds, DurabilityMode mode)
    {
        // Calls in modes that request no flush still reach the wrapped flusher and are timed, but
        // their time is dropped here.
        if (!DurabilityText.RequestsFlush(mode)) return;
        lock (_lock) _samples.Add(seconds);
    }
}
