namespace AlneRio.Core.Metrics;

using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

/// <summary>
/// An immutable point-in-time snapshot of transfer progress, suitable for driving the UI's progress
/// bar, speed readout, remaining-time estimate, and accessibility announcements.
/// </summary>
public sealed record TransferProgress
{
    /// <summary>The current phase of the sync run (or the final phase for a completed/failed run).</summary>
    public SyncPhase Phase { get; init; }

    /// <summary>Total bytes of file data planned for this run.</summary>
    public long TotalBytesPlanned { get; init; }

    /// <summary>Bytes transferred so far.</summary>
    public long BytesTransferred { get; init; }

    /// <summary>
    /// Directories created and items archived are not part of RemainingFiles or FractionComplete.
    /// </summary>
    public int TotalFilesPlanned { get; init; }
    public int FilesCompleted { get; init; }
    public int FilesSkipped { get; init; }
    public int FilesFailed { get; init; }
    public int DirectoriesCreated { get; init; }
    public int ItemsArchived { get; init; }

    /// <summary>Display-style relative path of the file being processed, or <c>null</c> if nothing is in flight.</summary>
    public string? CurrentRelativePath { get; init; }

    /// <summary>Size in bytes of the file currently being processed, or 0 when not applicable.</summary>
    public long CurrentFileSize { get; init; }

    /// <summary>Bytes transferred so far for the file currently in flight (for a per-file inner progress bar).</summary>
    public long CurrentFileBytesTransferred { get; init; }

    /// <summary>Label for the current operation, or <c>null</c>.</summary>
    public string? CurrentOperation { get; init; }

    /// <summary>How many file copies the engine is running right now.</summary>
    public int ActiveCopyCount { get; init; }

    /// <summary>Recent instantaneous throughput, in bytes per second.</summary>
    public double InstantaneousBytesPerSecond { get; init; }

    /// <summary>Smoothed throughput, in bytes per second (the number the UI should show).</summary>
    public double SmoothedBytesPerSecond { get; init; }

    /// <summary>Average throughput over the whole run so far, in bytes per second.</summary>
    public double AverageBytesPerSecond { get; init; }

    /// <summary>Peak observed throughput, in bytes per second.</summary>
    public double PeakBytesPerSecond { get; init; }

    /// <summary>Seconds elapsed since the run started.</summary>
    public double ElapsedSeconds { get; init; }

    /// <summary>Estimated seconds remaining, or <c>null</c> if no estimate yet.</summary>
    public double? EstimatedSecondsRemaining { get; init; }

    /// <summary>Bytes remaining to transfer (<c>TotalBytesPlanned - BytesTransferred</c>, floored at zero).</summary>
    public long RemainingBytes => Math.Max(0, TotalBytesPlanned - BytesTransferred);

    /// <summary>Files remaining: <c>TotalFilesPlanned - completed - skipped - failed</c>, floored at zero.</summary>
    public int RemainingFiles => Math.Max(0, TotalFilesPlanned - FilesCompleted - FilesSkipped - FilesFailed);

    /// <summary>
    /// Fraction complete in [0..1], by bytes when a byte total is known, otherwise by file count;
    /// when neither is known, 1 for a terminal phase and 0 otherwise.
    /// </summary>
    public double FractionComplete
    {
        get
        {
            if (TotalBytesPlanned > 0)
            {
                // Bytes take priority over file counts. The clamp keeps the result within [0..1]
                // even if transferred bytes exceed the plan; for example, 750 of 1000 bytes gives
                // 0.75.
                return Math.Clamp(BytesTransferred / (double)TotalBytesPlanned, 0.0, 1.0);
            }

            if (TotalFilesPlanned > 0)
            {
                // Skipped and failed files count as handled, so a run that skips every file still
                // reaches 1.
                var handled = FilesCompleted + FilesSkipped + FilesFailed;
                return Math.Clamp(handled / (double)TotalFilesPlanned, 0.0, 1.0);
            }

            // With no byte or file totals, a finished run reads as fully complete and any other
            // phase as not started.
            return SyncPhaseText.IsTerminal(Phase) ? 1.0 : 0.0;
        }
    }

    /// <summary>Fraction of the current file transferred, in [0..1], or 0 when the current file size is unknown.</summary>
    public double CurrentFileFraction =>
        CurrentFileSize > 0
            ? Math.Clamp(CurrentFileBytesTransferred / (double)CurrentFileSize, 0.0, 1.0)
            : 0.0;

    /// <summary>
    /// A compact, human-readable accessibility summary of the phase, percentage, file count,
    /// speed and remaining time.
    /// </summary>
    public string AccessibilityDescription
    {
        get
        {
            // Terminal phases speak only the phase name, dropping percentage, speed and remaining
            // time.
            if (SyncPhaseText.IsTerminal(Phase))
            {
                return SyncPhaseText.DisplayName(Phase);
            }

            // Percentage is rounded to the nearest whole number, so a fraction of 0.754 is spoken
            // as 75.
            var parts = new List<string> { string.Format(Strings.Progress_SpokenPhase, SyncPhaseText.DisplayName(Phase), (int)Math.Round(FractionComplete * 100)) };
            if (TotalFilesPlanned > 0)
            {
                // The spoken file count uses only FilesCompleted, so it can lag the percentage
                // when files are skipped or fail.
                parts.Add(string.Format(Strings.Progress_SpokenFiles, FilesCompleted, TotalFilesPlanned));
            }

            // Speed is left out while no smoothed rate exists yet, such as before the first
            // sample.
            if (SmoothedBytesPerSecond > 0)
            {
                parts.Add(string.Format(Strings.Progress_SpokenSpeed, ByteFormatter.FormatRate(SmoothedBytesPerSecond)));
            }

            // A missing estimate is spoken as still calculating rather than as a duration.
            parts.Add(EstimatedSecondsRemaining is { } remaining
                ? string.Format(Strings.Progress_SpokenRemaining, ByteFormatter.FormatDuration(remaining))
                : Strings.Progress_SpokenCalculating);
            return string.Join(", ", parts);
        }
    }
}
