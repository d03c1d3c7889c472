namespace AlneRio.Core.Logging;

using AlneRio.Core.Domain;

/// <summary>
/// Metadata about one persisted sync-run log.
/// </summary>
public sealed record RunLogInfo
{
    /// <summary>The run's stable identifier.</summary>
    public required Guid RunId { get; init; }

    /// <summary>Full path to the raw NDJSON log file.</summary>
    public required string LogFilePath { get; init; }

    /// <summary>
    /// Full path to the optional summary file, or <c>null</c> if it hasn't
    /// been written.
    /// </summary>
    public string? SummaryFilePath { get; init; }

    /// <summary>When the raw log file's content was last written, per the filesystem.</summary>
    public required DateTimeOffset WrittenAt { get; init; }

    /// <summary>
    /// Size, in bytes, of the log files for this run.
    /// </summary>
    public long SizeBytes { get; init; }

    // Metadata below is left null when the log doesn't record it (e.g. an interrupted run).

    /// <summary>The sync profile's stable identifier, if recorded in the log.</summary>
    public Guid? ProfileId { get; init; }

    /// <summary>The sync profile's display name, if recorded in the log.</summary>
    public string? ProfileName { get; init; }

    /// <summary>The run's mode, if recorded in the log.</summary>
    public SyncMode? Mode { get; init; }

    /// <summary>When the run started, if recorded in the log.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>The run's final outcome, if recorded in the log.</summary>
    public SyncRunOutcome? Outcome { get; init; }

    /// <summary>When the run finished, if recorded in the log.</summary>
    public DateTimeOffset? FinishedAt { get; init; }

    /// <summary>
    /// Whichever file this record should actually open (by default) — the summary file
    /// when it exists, falling back to the raw NDJSON log otherwise.
    /// </summary>
    public string FileToOpen => SummaryFilePath ?? LogFilePath;
}
