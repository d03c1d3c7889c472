using System;
using System.Collections.Generic;
using System.Threading;
using AlneRio.Core.Domain;

namespace AlneRio.Core.Metrics;

/// <summary>
/// The metrics owner: assembles <see cref="TransferProgress"/> snapshots from worker and
/// file progress events, tracks phases, derives speed and ETA, and publishes snapshots to
/// one subscriber.
///
/// Run and phase transitions (<see cref="Begin"/>, <see cref="SetPhase"/>,
/// <see cref="Finish"/>) always publish. Every other update changes the running aggregate
/// immediately but publishes a snapshot only if at least the publish interval has passed
/// since the previous one, so tiny files don't flood the UI.
///
/// Rates and ETA are recomputed from a sample window at most every sample interval.
///
/// Snapshots are captured under the state lock and handed to the subscriber after it is
/// released. Publishes are delivered serially under a dedicated delivery lock, and a
/// monotonically increasing publish sequence guarantees a slower earlier send can never
/// overwrite the effect of a later one on the consumer — so the subscriber always ends up
/// with the newest snapshot.
///
/// Any snapshot a subscriber observes is a plain value copy: mutating the snapshot object
/// cannot affect the aggregate's running totals.
/// </summary>
public sealed class ProgressAggregator
{
	/// <summary>
	/// Minimum time between two non-forced snapshots (throttles publishes so per-tiny-file
	/// updates don't flood the UI; forced publishes like <see cref="Finish"/> are unaffected).
	/// </summary>
	public const double DefaultPublishInterval = 0.15;

	/// <summary>Minimum sample-window length before recomputing rates/ETA.</summary>
	public const double DefaultSampleInterval = 0.25;

	/// <summary>
	/// Guards every mutable field below except _deliveredSequence. The subscriber is never called
	/// while this lock is held.
	/// </summary>
	private readonly Lock _lock = new();

	// Guards snapshot delivery so concurrent publishes can't interleave on the subscriber.
	private readonly Lock _deliveryLock = new();
	private readonly IMonotonicClock _clock;
	private readonly ETACalculator _etaCalculator;
	private readonly double _publishInterval;
	private Action<TransferProgress>? _snapshotHandler;

	// Time fields are read on arbitrary threads (progress callbacks come off the worker
	// pool). Guard with _lock like the other mutable fields.
	private double? _startTime;

	// Sample state. All times come from the monotonic clock.
	private readonly double _sampleInterval;
	private ETACalculator.State _etaState = new();
	private double _lastSampleTime;
	private long _bytesAtLastSample;
	private int _filesAtLastSample;

	// Snapshot throttling.
	private double _lastPublishTime;
	/// <summary>
	/// Incremented only under _lock, so sequence order matches the order in which snapshots were
	/// captured.
	/// </summary>
	private long _publishedSequence;
	/// <summary>
	/// Read and written only under _deliveryLock. It holds the highest sequence handed to the
	/// subscriber so far.
	/// </summary>
	private long _deliveredSequence;

	// Files currently being copied, keyed by relative path, with their size and
	// bytes transferred so far.
	private readonly Dictionary<string, InFlightFile> _inFlight = new(StringComparer.Ordinal);

	// The aggregate snapshot's fields.
	private SyncPhase _phase;
	private long _totalBytesPlanned;
	private long _bytesTransferred;
	private int _totalFilesPlanned;
	private int _filesCompleted;
	private int _filesSkipped;
	private int _filesFailed;
	private int _directoriesCreated;
	private int _itemsArchived;
	private string? _currentRelativePath;
	private long _currentFileSize;
	private long _currentFileBytesTransferred;
	private string? _currentOperation;
	private int _activeCopyCount;

	private double _instantaneousBytesPerSecond;
	private double _smoothedBytesPerSecond;
	private double _averageBytesPerSecond;
	private double _peakBytesPerSecond;
	private double _elapsedSeconds;
	private double? _estimatedSecondsRemaining;

	public ProgressAggregator(
		IMonotonicClock? clock = null,
		ETACalculator? etaCalculator = null,
		double publishInterval = DefaultPublishInterval,
		double sampleInterval = DefaultSampleInterval)
	{
		_clock = clock ?? SystemMonotonicClock.Shared;
		_etaCalculator = etaCalculator ?? new ETACalculator();
		_publishInterval = publishInterval;
		_sampleInterval = sampleInterval;
	}

	/// <summary>Registers the snapshot subscriber. Replaces any previous subscriber.</summary>
	public void OnSnapshot(Action<TransferProgress> handler)
	{
		lock (_lock)
			_snapshotHandler = handler;
	}

	/// <summary>Starts a fresh run: resets every aggregate and publishes a snapshot.</summary>
	public void Begin(long totalBytes, int totalFiles, SyncPhase phase)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			var now = _clock.Now;
			// Sampling and elapsed time are measured from here. Until the first Begin, BytesCopied
			// and FileFinished publish nothing.
			_startTime = now;
			_lastSampleTime = now;
			_lastPublishTime = 0;
			// Baselines restart at zero along with the counters, so the first sample's delta is
			// everything moved since Begin.
			_bytesAtLastSample = 0;
			_filesAtLastSample = 0;
			// A fresh state drops the previous run's smoothed rate, so it cannot bleed into this
			// run's ETA.
			_etaState = new ETACalculator.State();
			_inFlight.Clear();

			ResetProgress();
			_totalBytesPlanned = totalBytes;
			_totalFilesPlanned = totalFiles;
			_phase = phase;
			// Built under the lock but delivered after it is released, so a slow subscriber never
			// blocks updates to the aggregate.
			pending = Publish(force: true);
		}
		Deliver(pending);
	}

	/// <summary>Updates the high-level phase immediately and publishes a snapshot.</summary>
	public void SetPhase(SyncPhase phase)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			_phase = phase;
			pending = Publish(force: true);
		}
		Deliver(pending);
	}

	/// <summary>
	/// Called when the engine starts copying a file. If the current-file tracking slot
	/// is empty (e.g. previous file finished), this becomes the active current file.
	/// </summary>
	public void FileStarted(string path, long size, string operation)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			_inFlight[path] = new InFlightFile(size);
			// Adopt this file for the "current" display row if nothing is being tracked.
			if (_currentRelativePath == null || !_inFlight.ContainsKey(_currentRelativePath))
			{
				// This also replaces a row path that came from SetOperation or ItemArchived and is
				// not in flight.
				_currentRelativePath = path;
				_currentFileSize = size;
				_currentFileBytesTransferred = 0;
			}
			_currentOperation = operation;
			// Set from the tracked-file count rather than counted up and down, so it cannot drift.
			_activeCopyCount = _inFlight.Count;
			pending = Publish();
		}
		Deliver(pending);
	}

	/// <summary>
	/// Aggregates cumulative bytes copied for an in-flight file (from the engine's progress
	/// callback). Rate-limited: the running byte counts update immediately and a snapshot
	/// publishes at most once per publish interval.
	/// </summary>
	public void BytesCopied(string path, long totalForFile)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			if (!_inFlight.TryGetValue(path, out var file))
				return; // File already finished — FileFinished accounted for its final bytes.

			// Totals are cumulative per file. Reports of 100, 250 and then 200 add 100 and then
			// 150, and the stale 200 adds nothing.
			if (totalForFile <= file.Transferred)
				return; // No forward motion.

			var delta = totalForFile - file.Transferred;
			file.Transferred = totalForFile;
			_bytesTransferred += delta;

			if (_currentRelativePath == path)
				_currentFileBytesTransferred = file.Transferred;

			pending = SampleAndPublish();
		}
		Deliver(pending);
	}

	/// <summary>
	/// Retires a file from in-flight tracking and publishes a snapshot (subject to the
	/// publish throttle). <paramref name="succeeded"/> covers verified copies; a skip is
	/// not a success and bumps only the skipped counter.
	/// </summary>
	public void FileFinished(string path, bool succeeded, bool skipped = false)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			// Finish the aggregate byte total for this file (in case BytesCopied missed it).
			if (_inFlight.Remove(path, out var file))
			{
				// A verified copy always counts its full size: a 1,000-byte file last reported at
				// 600 adds the missing 400 here.
				if (succeeded && !skipped)
				{
					var remaining = file.Size - file.Transferred;
					if (remaining > 0)
						_bytesTransferred += remaining;
				}
				else if (file.Transferred > 0)
				{
					// A failed or skipped file takes back its bytes. Example: total 700, baseline
					// 500, file at 300 gives total 400 and baseline 200, so the next delta is
					// still 200.
					_bytesTransferred = Math.Max(0, _bytesTransferred - file.Transferred);
					_bytesAtLastSample -= file.Transferred; // the next sample's delta stays the bytes moved since the last one
				}
			}

			// Skipped wins over succeeded, so a skip never counts as completed.
			if (skipped)
				_filesSkipped++;
			else if (succeeded)
			{
				_filesCompleted++;
			}
			else
			{
				_filesFailed++;
			}
			_activeCopyCount = _inFlight.Count;

			// Pick the next in-flight file for current-file display (largest by size).
			if (_currentRelativePath == path)
			{
				string? next = null;
				InFlightFile? nextFile = null;

				foreach (var (filePath, filePending) in _inFlight)
				{
					// Ties on size go to the ordinally greater path, so the pick does not depend
					// on dictionary enumeration order.
					if (nextFile == null ||
					    filePending.Size > nextFile.Size ||
					    (filePending.Size == nextFile.Size &&
					     string.CompareOrdinal(filePath, next) > 0))
					{
						next = filePath;
						nextFile = filePending;
					}
				}

				// With nothing left in flight, the row clears to no path and zero sizes.
				_currentRelativePath = next;
				_currentFileSize = nextFile?.Size ?? 0;
				_currentFileBytesTransferred = nextFile?.Transferred ?? 0;
			}

			pending = SampleAndPublish();
		}
		Deliver(pending);
	}

	public void DirectoryCreated()
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			_directoriesCreated++;
			pending = Publish();
		}
		Deliver(pending);
	}

	public void ItemArchived(string path)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			_itemsArchived++;
			_currentRelativePath = path;
			_currentOperation = Resources.Strings.Phase_Archiving;
			pending = Publish();
		}
		Deliver(pending);
	}

	/// <summary>
	/// Sets the active operation and (optionally) which path it applies to, then publishes
	/// a snapshot (subject to the publish throttle).
	/// </summary>
	public void SetOperation(string? operation, string? path)
	{
		PendingSnapshot? pending;
		lock (_lock)
		{
			_currentOperation = operation;
			// A null path keeps whatever path the row already shows.
			if (path != null)
				_currentRelativePath = path;
			pending = Publish();
		}
		Deliver(pending);
	}

	/// <summary>
	/// Finishes the current run and publishes the final snapshot synchronously, ignoring
	/// the publish throttle. A Completed run pins ETA to exactly zero; non-success
	/// outcomes report no completion estimate. Returns the published snapshot.
	/// </summary>
	public TransferProgress Finish(SyncPhase phase)
	{
		PendingSnapshot? pending;
		TransferProgress snapshot;
		lock (_lock)
		{
			_phase = phase;
			// Without a prior Begin, the elapsed time stays as it was.
			if (_startTime is { } startTime)
				_elapsedSeconds = _clock.Now - startTime;
			// Nothing moves after the run ends, so the live rate is zeroed. The smoothed and peak
			// rates stay as the last sample left them.
			_instantaneousBytesPerSecond = 0;
			_activeCopyCount = 0;
			_currentRelativePath = null;
			_currentOperation = null;

			if (_elapsedSeconds > 0)
				_averageBytesPerSecond = _bytesTransferred / _elapsedSeconds;
			_estimatedSecondsRemaining = phase == SyncPhase.Completed ? 0 : null;

			// One snapshot object serves both the subscriber and the return value, so the caller
			// sees exactly what was published.
			snapshot = Snapshot();
			pending = Publish(force: true, snapshot: snapshot);
		}
		Deliver(pending);

		return snapshot;
	}

	public TransferProgress CurrentSnapshot()
	{
		lock (_lock)
			return Snapshot();
	}

	private void ResetProgress()
	{
		_phase = SyncPhase.Idle;
		_totalBytesPlanned = 0;
		_bytesTransferred = 0;
		_totalFilesPlanned = 0;
		_filesCompleted = 0;
		_filesSkipped = 0;
		_filesFailed = 0;
		_directoriesCreated = 0;
		_itemsArchived = 0;
		_currentRelativePath = null;
		_currentFileSize = 0;
		_currentFileBytesTransferred = 0;
		_currentOperation = null;
		_activeCopyCount = 0;
		_instantaneousBytesPerSecond = 0;
		_smoothedBytesPerSecond = 0;
		_averageBytesPerSecond = 0;
		_peakBytesPerSecond = 0;
		_elapsedSeconds = 0;
		_estimatedSecondsRemaining = null;
	}

	/// <summary>
	/// Clamped, so receiving more bytes than planned reports zero remaining rather than a negative
	/// value.
	/// </summary>
	private long RemainingBytes => Math.Max(0, _totalBytesPlanned - _bytesTransferred);

	private int RemainingFiles =>
		Math.Max(0, _totalFilesPlanned - _filesCompleted - _filesSkipped - _filesFailed);

	private PendingSnapshot? SampleAndPublish()
	{
		// Before Begin there is no origin for elapsed time, so nothing is sampled or published.
		if (_startTime is not { } startTime)
			return null;

		var now = _clock.Now;
		var sampleWindow = now - _lastSampleTime;

		// The second condition stops a zero-length window from dividing by zero when the sample
		// interval is zero or negative.
		if (sampleWindow >= _sampleInterval && sampleWindow > 0)
		{
			var bytesDelta = _bytesTransferred - _bytesAtLastSample;
			var filesDelta = _filesCompleted - _filesAtLastSample;

			// Example: 5,000,000 bytes in a 0.25 s window gives 20,000,000 bytes per second.
			_instantaneousBytesPerSecond = bytesDelta / sampleWindow;
			_etaCalculator.Ingest(_etaState, bytesDelta, filesDelta, sampleWindow, now - startTime);

			_smoothedBytesPerSecond = _etaState.SmoothedBytesPerSecond;
			// Peak follows the smoothed rate, so one short burst cannot set it.
			_peakBytesPerSecond = Math.Max(_peakBytesPerSecond, _etaState.SmoothedBytesPerSecond);

			_bytesAtLastSample = _bytesTransferred;
			_filesAtLastSample = _filesCompleted;
			_lastSampleTime = now;

			_estimatedSecondsRemaining = _etaCalculator.Estimate(
				_etaState,
				RemainingBytes,
				RemainingFiles);
		}

		// Elapsed time and the average update on every call, even when the window is too short to
		// sample.
		_elapsedSeconds = now - startTime;
		if (_elapsedSeconds > 0)
			_averageBytesPerSecond = _bytesTransferred / _elapsedSeconds;

		return Publish();
	}

	private PendingSnapshot? Publish(bool force = false, TransferProgress? snapshot = null)
	{
		// With no subscriber, no snapshot is built and the throttle clock is not stamped.
		var handler = _snapshotHandler;
		if (handler == null)
			return null;

		var now = _clock.Now;
		// Example with a 0.15 s interval: after a publish at 10.00, an update at 10.10 is dropped
		// and one at 10.16 publishes.
		if (!force && (now - _lastPublishTime) < _publishInterval)
			return null;

		_lastPublishTime = now;
		// The sequence is taken under _lock together with the snapshot, so a higher sequence
		// always carries newer state.
		return new PendingSnapshot(handler, snapshot ?? Snapshot(), ++_publishedSequence);
	}

	private void Deliver(PendingSnapshot? pending)
	{
		if (pending is not { } snapshot)
			return;

		// Ordered delivery: if a later publish already reached the consumer, this older
		// one is stale and dropped rather than overwriting it.
		lock (_deliveryLock)
		{
			// Equal or lower sequences have been superseded and are dropped.
			if (snapshot.Sequence <= _deliveredSequence)
				return;
			_deliveredSequence = snapshot.Sequence;
			// The handler runs while _deliveryLock is held, so a handler that blocks holds up
			// every other thread trying to deliver.
			snapshot.Handler(snapshot.Snapshot);
		}
	}

	/// <summary>
	/// Reads the live fields, so callers must hold _lock.
	/// </summary>
	private TransferProgress Snapshot() => new()
	{
		Phase = _phase,
		TotalBytesPlanned = _totalBytesPlanned,
		BytesTransferred = _bytesTransferred,
		TotalFilesPlanned = _totalFilesPlanned,
		FilesCompleted = _filesCompleted,
		FilesSkipped = _filesSkipped,
		FilesFailed = _filesFailed,
		DirectoriesCreated = _directoriesCreated,
		ItemsArchived = _itemsArchived,
		CurrentRelativePath = _currentRelativePath,
		CurrentFileSize = _currentFileSize,
		CurrentFileBytesTransferred = _currentFileBytesTransferred,
		CurrentOperation = _currentOperation,
		ActiveCopyCount = _activeCopyCount,
		InstantaneousBytesPerSecond = _instantaneousBytesPerSecond,
		SmoothedBytesPerSecond = _smoothedBytesPerSecond,
		AverageBytesPerSecond = _averageBytesPerSecond,
		PeakBytesPerSecond = _peakBytesPerSecond,
		ElapsedSeconds = _elapsedSeconds,
		EstimatedSecondsRemaining = _estimatedSecondsRemaining
	};

	/// <summary>
	/// A class rather than a struct, so setting Transferred on a dictionary lookup updates the
	/// stored entry.
	/// </summary>
	private sealed class InFlightFile(long size)
	{
		public long Size { get; } = size;
		public long Transferred { get; set; } = 0;
	}

	/// <summary>
	/// A snapshot captured under <see cref="_lock"/> together with its publish sequence.
	/// Delivery to the subscriber happens after the lock is released, but ordered by
	/// sequence so a late send can never overwrite a newer snapshot.
	/// </summary>
	private readonly record struct PendingSnapshot(
		Action<TransferProgress> Handler,
		TransferProgress Snapshot,
		long Sequence);
}
