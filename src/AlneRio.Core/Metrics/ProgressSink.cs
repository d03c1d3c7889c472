using System.Threading;

namespace AlneRio.Core.Metrics;

/// <summary>
/// A per-worker progress sink. Wraps the session-level <see cref="ProgressAggregator"/>
/// so each file's copy callback routes its bytes through here. Each sink's cadence timing
/// is independent — no cross-thread state hot spot in copy progress updates.
///
/// Bytes pass through to the aggregator at most once per FlushIntervalSeconds, so the UI
/// sees per-file byte progress. Final per-file bytes are also guaranteed by the
/// aggregator's FileFinished handler.
/// </summary>
public sealed class ProgressSink(
	ProgressAggregator aggregator,
	string path,
	IMonotonicClock? clock = null)
{
	public const double FlushIntervalSeconds = 0.02;

	private readonly ProgressAggregator _aggregator = aggregator;
	private readonly string _path = path;
	private readonly IMonotonicClock _clock = clock ?? SystemMonotonicClock.Shared;
	private readonly Lock _lock = new();
	private long _totalBytes;
	private long _lastFlushedTotal;
	/// <summary>
	/// Starting from construction means the first flush waits a full interval.
	/// </summary>
	private double _lastFlush = clock?.Now ?? SystemMonotonicClock.Shared.Now;

	/// <summary>Total bytes reported to this sink since construction.</summary>
	public long TotalBytes
	{
		get { lock (_lock) return _totalBytes; }
	}

	public void Report(long delta)
	{
		if (delta <= 0) return;

		long total;
		lock (_lock)
		{
			_totalBytes += delta;
			total = TakeFlush();
		}
		// Sent outside the lock so the aggregator call never runs under this sink's lock; a
		// throttled report sends nothing.
		Send(total);
	}

	public void ReportTotal(long totalBytes)
	{
		long total;
		lock (_lock)
		{
			// The host reports a cumulative per-file total. Ignore duplicates and any
			// backward move so a retried/regressing callback can't corrupt totals.
			if (totalBytes <= _totalBytes)
				return;

			_totalBytes = totalBytes;
			total = TakeFlush();
		}
		Send(total);
	}

	/// <summary>
	/// Caller holds _lock. Returns 0 within the interval or with nothing new. With the last flush
	/// at 1.00 s, a report at 1.01 s returns 0 and one at 1.03 s returns the total.
	/// </summary>
	private long TakeFlush()
	{
		var now = _clock.Now;
		if ((now - _lastFlush) < FlushIntervalSeconds || _totalBytes <= _lastFlushedTotal)
			return 0;

		_lastFlushedTotal = _totalBytes;
		_lastFlush = now;
		return _totalBytes;
	}

	private void Send(long total)
	{
		// Pass the cumulative total to the aggregator, which computes the delta
		// from its per-file tracking.
		if (total > 0)
			_aggregator.BytesCopied(_path, total);
	}
}
