/*
 * Collects the outcome of each action in a transfer run into counters, capped result lists,
 * warnings and a durability summary, and hands out snapshots of them. Every recording method and
 * every property takes the same lock, so workers on several threads can report at once and readers
 * see consistent totals. Workers report actions through RecordSuccess, RecordFailure or
 * RecordSkipped, and flush events through the durability methods. The first fatal error from
 * either RecordFailure or SetFatal is kept. Readers get new lists and a new summary object, so
 * later recording does not alter what they already hold.
 */
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Transfer;

internal sealed class RunAccumulator
{
    /// <summary>
    /// One lock guards all counters, the three lists and the mutable durability summary, so they
    /// change together.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Never returned directly; the Durability getter copies it field by field, so a field added to
    /// DurabilitySummary must also be copied there or snapshots will show its default.
    /// </summary>
    private readonly DurabilitySummary _durability = new();
    // Security: caps prevent unbounded growth under many failures (memory-exhaustion
    // hardening); the first MaximumRetainedErrors entries are kept so diagnostics stay
    // ordered, and the FatalError is retained regardless of the cap.
    public const int MaximumRetainedSuccesses = 20_000;
    public const int MaximumRetainedErrors = 10_000;

    private int _filesCopied;
    private int _filesUpdated;
    private int _filesSkipped;
    private int _filesFailed;
    private int _directoriesCreated;
    private int _symlinksWritten;
    private int _itemsArchived;
    private long _bytesTransferred;
    private long _bytesArchived;
    private int _filesVerified;
    private int _verificationFailures;
    /// <summary>
    /// Counts successes that were tallied but got no ActionResult row because the result list was
    /// full.
    /// </summary>
    private int _successResultsTruncated;
    private int _errorsTruncated;
    private SyncError? _fatalError;
    /// <summary>
    /// Attempts count successes and failures but not skips, so skipped items never move ErrorRate.
    /// </summary>
    private int _attempts;
    private int _failures;
    private readonly List<RecordedError> _errors = new();
    private readonly List<SyncWarning> _warnings = new();
    private readonly List<ActionResult> _actionResults = new();

    public int FilesCopied { get { lock (_lock) { return _filesCopied; } } }
    public int FilesUpdated { get { lock (_lock) { return _filesUpdated; } } }
    public int FilesSkipped { get { lock (_lock) { return _filesSkipped; } } }
    public int FilesFailed { get { lock (_lock) { return _filesFailed; } } }
    public int DirectoriesCreated { get { lock (_lock) { return _directoriesCreated; } } }
    public int SymlinksWritten { get { lock (_lock) { return _symlinksWritten; } } }
    public int ItemsArchived { get { lock (_lock) { return _itemsArchived; } } }
    public long BytesTransferred { get { lock (_lock) { return _bytesTransferred; } } }
    public long BytesArchived { get { lock (_lock) { return _bytesArchived; } } }
    public int FilesVerified { get { lock (_lock) { return _filesVerified; } } }
    public int VerificationFailures { get { lock (_lock) { return _verificationFailures; } } }
    public int SuccessResultsTruncated { get { lock (_lock) { return _successResultsTruncated; } } }
    public int ErrorsTruncated { get { lock (_lock) { return _errorsTruncated; } } }
    public SyncError? FatalError { get { lock (_lock) { return _fatalError; } } }
    public bool HasFatalError { get { lock (_lock) { return _fatalError is not null; } } }
    /// <summary>
    /// For example, 9 successes and 3 failures give 3 / 12 = 0.25; with no attempts the rate is 0.0
    /// rather than a division by zero.
    /// </summary>
    public double ErrorRate { get { lock (_lock) { return _attempts > 0 ? (double)_failures / _attempts : 0.0; } } }

    public DurabilitySummary Durability
    {
        get
        {
            lock (_lock)
            {
                return new DurabilitySummary
                {
                    Mode = _durability.Mode,
                    FilesDurablyCommitted = _durability.FilesDurablyCommitted,
                    FilesWrittenFastMode = _durability.FilesWrittenFastMode,
                    FilesUncertainDurability = _durability.FilesUncertainDurability,
                    FileFlushFailures = _durability.FileFlushFailures,
                    DirectoryFlushFailures = _durability.DirectoryFlushFailures,
                    FlushUnsupportedCount = _durability.FlushUnsupportedCount,
                    DirectoryTreeFlushFailures = _durability.DirectoryTreeFlushFailures,
                    DirectoriesTreeFlushed = _durability.DirectoriesTreeFlushed,
                    TotalFlushSeconds = _durability.TotalFlushSeconds,
                    FlushCount = _durability.FlushCount
                };
            }
        }
    }

    /// <summary>
    /// Each read builds a new list under the lock, so callers can enumerate it while workers keep
    /// recording.
    /// </summary>
    public IReadOnlyList<RecordedError> Errors { get { lock (_lock) { return [.. _errors]; } } }
    public IReadOnlyList<SyncWarning> Warnings { get { lock (_lock) { return [.. _warnings]; } } }
    public bool HasWarnings { get { lock (_lock) { return _warnings.Count > 0; } } }
    public IReadOnlyList<ActionResult> ActionResults { get { lock (_lock) { return [.. _actionResults]; } } }

    public void SetDurabilityMode(DurabilityMode mode)
    {
        lock (_lock) { _durability.Mode = mode; }
    }

    public void RecordDurability(
        DurabilityOutcome outcome,
        double flushSeconds,
        DurabilityError? warning,
        RelativePath path)
    {
        lock (_lock)
        {
            _durability.Record(outcome);
            // Only positive flush times add to the total and to FlushCount, so outcomes that did
            // no timed flush do not lower an average of seconds per flush.
            if (flushSeconds > 0)
            {
                _durability.TotalFlushSeconds += flushSeconds;
                _durability.FlushCount++;
            }

            // A durability problem is reported as a warning only; it does not count as a failure
            // or touch ErrorRate.
            if (warning is not null)
            {
                _warnings.Add(new SyncWarning
                {
                    Category = SyncWarning.WarningCategory.DurabilityUncertain,
                    RelativePath = path,
                    Message = warning.Message
                });
            }
        }
    }

    public void RecordFileFlushFailure()
    {
        lock (_lock) { _durability.FileFlushFailures++; }
    }

    public void RecordDirectoryTreeFlush(bool succeeded, double seconds)
    {
        lock (_lock)
        {
            // Success and failure are counted separately; the time is added either way when
            // positive.
            if (succeeded) { _durability.DirectoriesTreeFlushed++; }
            else { _durability.DirectoryTreeFlushFailures++; }
            if (seconds > 0)
            {
                _durability.TotalFlushSeconds += seconds;
                _durability.FlushCount++;
            }
        }
    }

    public void RecordSuccess(SyncAction action, long bytes, double duration, bool verified, IReadOnlyList<string> metadataProblems)
    {
        lock (_lock)
        {
            _attempts++;
            // Action types not listed here still count as attempts but raise no per-type counter.
            switch (action.Type)
            {
                // Bytes are added only for copies, replacements and archives; directory and
                // symlink actions ignore the bytes argument.
                case SyncActionType.CopyNewFile: _filesCopied++; _bytesTransferred += bytes; break;
                case SyncActionType.ReplaceChangedFile: _filesUpdated++; _bytesTransferred += bytes; break;
                case SyncActionType.CreateDirectory: _directoriesCreated++; break;
                case SyncActionType.CreateSymlink:
                case SyncActionType.ReplaceSymlink: _symlinksWritten++; break;
                case SyncActionType.ArchiveDestinationItem: _itemsArchived++; _bytesArchived += bytes; break;
            }
            // The verified flag is counted for any action type, not only file copies.
            if (verified) _filesVerified++;

            if (metadataProblems.Count > 0)
            {
                _warnings.Add(new SyncWarning
                {
                    Category = SyncWarning.WarningCategory.MetadataNotPreserved,
                    RelativePath = action.RelativePath,
                    Message = string.Format(Strings.Run_MetadataNotKept, string.Join(", ", metadataProblems), action.RelativePath)
                });
            }

            // The cap is checked against the shared result list, which also holds failure rows, so
            // 500 recorded failures leave room for only 19,500 success rows.
            if (_actionResults.Count < MaximumRetainedSuccesses)
            {
                _actionResults.Add(new ActionResult(action.RelativePath, action.Type, true, bytes, duration, null, null));
            }
            else
            {
                _successResultsTruncated++;
            }
        }
    }

    public void RecordFailure(SyncAction action, SyncError error, double duration)
    {
        lock (_lock)
        {
            _attempts++;
            _failures++;
            _filesFailed++;
            // A verification failure is counted both here and as an ordinary failure in
            // FilesFailed.
            if (error is SyncError.VerificationFailed) _verificationFailures++;
            // The failure's result row is gated by the error cap, not the success cap, so failure
            // rows can still be added after the list passes MaximumRetainedSuccesses.
            if (_errors.Count < MaximumRetainedErrors)
            {
                _errors.Add(RecordedError.From(error, action.RelativePath));
                _actionResults.Add(new ActionResult(action.RelativePath, action.Type, false, 0, duration, error.LogCode, error.Message));
            }
            else
            {
                _errorsTruncated++;
            }

            // The first fatal error recorded wins; later fatal errors are counted but never
            // replace it.
            if (error.IsFatalToRun && _fatalError is null)
            {
                _fatalError = error;
            }
        }
    }

    /// <summary>
    /// A skip is always filed under SourceChangedDuringRun with the caller's reason as the message.
    /// </summary>
    public void RecordSkipped(SyncAction action, string reason)
    {
        lock (_lock)
        {
            _filesSkipped++;
            _warnings.Add(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.SourceChangedDuringRun,
                RelativePath = action.RelativePath,
                Message = reason
            });
        }
    }

    public void AddWarning(SyncWarning warning)
    {
        lock (_lock) { _warnings.Add(warning); }
    }

    public void SetFatal(SyncError error)
    {
        lock (_lock)
        {
            // Same first-wins rule as in RecordFailure, so a fatal error already stored from a
            // failure is not overwritten.
            if (_fatalError is null)
            {
                _fatalError = error;
            }
        }
    }
}
