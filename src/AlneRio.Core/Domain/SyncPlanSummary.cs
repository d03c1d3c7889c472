/*
 * Holds the counts and byte totals for a planned sync, all as settable properties. It then derives
 * from them the number of file-system actions, the number of file transfers, whether there is any
 * work, and a peak-space estimate.
 */
namespace AlneRio.Core.Domain;

public sealed record SyncPlanSummary
{
    public int DirectoriesToCreate { get; set; }
    public int FilesToCopy { get; set; }
    public int FilesToUpdate { get; set; }
    public int FilesUnchanged { get; set; }
    public int SymlinksToCreate { get; set; }
    public int SymlinksToUpdate { get; set; }
    /// <summary>
    /// Archived items count as executable actions, so a plan that only archives still reports
    /// HasWork.
    /// </summary>
    public int ItemsToArchive { get; set; }
    public int ItemsExcluded { get; set; }
    public int ItemsUnsupported { get; set; }
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
    public long BytesToTransfer { get; set; }
    public long BytesToArchive { get; set; }
    public long BytesBeingReplaced { get; set; }
    public long LargestFileBytes { get; set; }
    public int TotalSourceItemsScanned { get; set; }
    public int TotalDestinationItemsScanned { get; set; }
    public int FilesToDownload { get; set; }
    public long BytesToDownload { get; set; }
    public int FilesSkippedOnlineOnly { get; set; }
    public long BytesSkippedOnlineOnly { get; set; }
    public int OnlineOnlyFilesUnchanged { get; set; }
    public int DestinationOnlineOnlyFiles { get; set; }

    /// <summary>
    /// Number of actions that will modify the filesystem when applied.
    /// </summary>
    public int ExecutableActionCount =>
        DirectoriesToCreate + FilesToCopy + FilesToUpdate + SymlinksToCreate + SymlinksToUpdate + ItemsToArchive;

    /// <summary>
    /// Total file transfers (copy + update).
    /// </summary>
    public int TotalFilesToTransfer => FilesToCopy + FilesToUpdate;

    /// <summary>
    /// True only when one of the six action counts in ExecutableActionCount is positive. A plan
    /// with ten unchanged files, excluded items or online-only skips and nothing else has no work.
    /// </summary>
    public bool HasWork => ExecutableActionCount > 0;

    /// <summary>
    /// Archive bytes are added only when the archive is on another volume. For example, with
    /// BytesToTransfer 100 and BytesToArchive 40, the estimate is 100 on the same volume and 140
    /// otherwise.
    /// </summary>
    public long EstimatedPeakSpaceRequired(bool archiveStaysOnSameVolume) =>
        BytesToTransfer + (archiveStaysOnSameVolume ? 0L : BytesToArchive);
}
