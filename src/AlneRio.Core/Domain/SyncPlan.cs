namespace AlneRio.Core.Domain;

using System.Linq;
using AlneRio.Core.Resources;

/// <summary>
/// A complete, self-contained description of what a sync run would do.
/// A plan is data: it carries no behaviour beyond its computed summary and
/// preview text.
/// </summary>
public sealed record SyncPlan
{
    /// <summary>
    /// A copy made with `with`, as in AddingWarning, keeps this Id; only a newly constructed plan
    /// gets a fresh one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The profile that produced this plan.</summary>
    public required Guid ProfileId { get; init; }
    public required SyncMode Mode { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>Absolute source root at the time the plan was analysed.</summary>
    public required string SourceRoot { get; init; }

    /// <summary>Absolute destination root at the time the plan was analysed.</summary>
    public required string DestinationRoot { get; init; }

    /// <summary>The ordered actions.</summary>
    public required IReadOnlyList<SyncAction> Actions { get; init; }

    public required SyncPlanSummary Summary { get; init; }

    /// <summary>Problems found while analysing.</summary>
    public required IReadOnlyList<SyncWarning> Warnings { get; init; }

    /// <summary>The source volume, for safety checks and the report.</summary>
    public VolumeIdentity? SourceVolume { get; init; }

    /// <summary>The destination volume, for safety checks and the report.</summary>
    public VolumeIdentity? DestinationVolume { get; init; }

    /// <summary>True when <see cref="SourceRoot"/> and <see cref="DestinationRoot"/>
    /// resolve to the same volume.</summary>
    public bool IsSameVolume { get; init; }

    /// <summary>Free space on the destination volume at analysis time.</summary>
    public long DestinationFreeBytes { get; init; }

    /// <summary>The archive folder in effect, if any.</summary>
    public string? ArchiveRoot { get; init; }

    /// <summary>True when <see cref="ArchiveRoot"/> is on the destination volume.
    /// A missing value is read as <c>true</c>.</summary>
    public bool ArchiveIsOnDestinationVolume { get; init; } = true;

    /// <summary>Which root (when either is) is a cloud folder.</summary>
    public CloudFolderInfo? SourceCloud { get; init; }

    public CloudFolderInfo? DestinationCloud { get; init; }

    /// <summary>The staging folder in effect, when cloud transfer stages there.</summary>
    public string? StagingDirectory { get; init; }

    /// <summary>
    /// Free space on the source volume at analysis time, when it's available.
    /// </summary>
    public long? SourceFreeBytes { get; init; }

    /// <summary>
    /// Returns a new plan and leaves this one unchanged.
    /// </summary>
    public SyncPlan AddingWarning(SyncWarning warning)
    {
        var warnings = Warnings.Concat([warning]).ToList();
        // WarningCount is increased from its own value rather than recomputed from Warnings.Count,
        // so the two stay in step only if they started in step.
        return this with { Summary = Summary with { WarningCount = Summary.WarningCount + 1 }, Warnings = warnings };
    }

    public bool InvolvesCloudFolder => SourceCloud is not null || DestinationCloud is not null;

    /// <summary>
    /// Keeps the order of Actions and is evaluated again on each enumeration.
    /// </summary>
    public IEnumerable<SyncAction> ExecutableActions => Actions.Where(action => action.Type.IsExecutable());
    public IEnumerable<SyncAction> DestructiveActions => Actions.Where(action => action.Type.IsDestructive());

    /// <summary>A localized, user-facing summary of the plan's counts for the preview.</summary>
    public string PreviewSummaryText
    {
        get
        {
            var actionCount = Summary.ExecutableActionCount;
            var unchangedCount = Summary.FilesUnchanged;
            var excludedCount = Summary.ItemsExcluded;
            bool hasAction = Summary.ExecutableActionCount > 0;
            bool hasUnchanged = Summary.FilesUnchanged > 0;
            bool hasExcluded = Summary.ItemsExcluded > 0;

            // All eight combinations are listed. For example, 3 actions, none unchanged and 5
            // excluded give Preview_ChangesExcluded with (3, 5).
            return (hasAction, hasUnchanged, hasExcluded) switch
            {
                (false, false, false) => Strings.Preview_Details,
                (false, true, false) => string.Format(Strings.Preview_NothingUnchanged, unchangedCount),
                (false, false, true) => string.Format(Strings.Preview_NothingExcluded, excludedCount),
                (false, true, true) => string.Format(Strings.Preview_NothingUnchangedExcluded, unchangedCount, excludedCount),
                (true, false, false) => string.Format(Strings.Preview_Changes, actionCount),
                (true, true, false) => string.Format(Strings.Preview_ChangesUnchanged, actionCount, unchangedCount),
                (true, false, true) => string.Format(Strings.Preview_ChangesExcluded, actionCount, excludedCount),
                (true, true, true) => string.Format(Strings.Preview_ChangesUnchangedExcluded, actionCount, unchangedCount, excludedCount),
            };
        }
    }
}

/// <summary>Thresholds for the "restore suspiciously many files" safeguard.</summary>
public sealed record SafetyThresholds
{
    /// <summary>
    /// One shared instance; the record has only init setters, so profiles can share it.
    /// </summary>
    public static SafetyThresholds Default { get; } = new();

    public int MaxItemsBeforeWarning { get; init; } = 100;
    public double MaxFractionBeforeWarning { get; init; } = 0.10;
    public long MaxBytesBeforeWarning { get; init; } = 10L * 1024 * 1024 * 1024; // 10 GiB

    public double FreeSpaceSafetyMarginFraction { get; init; } = 0.05;
    public long FreeSpaceSafetyMarginMinimum { get; init; } = 256L * 1024 * 1024; // 256 MiB
}
