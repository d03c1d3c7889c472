using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>Display phrasing for <see cref="DurabilityMode"/>.</summary>
public static class DurabilityText
{
    /// <summary>
    /// Every value other than Fast or Durable, including undefined numbers, gets the Maximum
    /// wording. The same applies to the two methods below.
    /// </summary>
    public static string DisplayName(this DurabilityMode mode) => mode switch
    {
        DurabilityMode.Fast => Strings.Durability_Fast,
        DurabilityMode.Durable => Strings.Durability_Durable,
        _ => Strings.Durability_Maximum,
    };

    public static string Summary(this DurabilityMode mode) => mode switch
    {
        DurabilityMode.Fast => Strings.Durability_FastSummary,
        DurabilityMode.Durable => Strings.Durability_DurableSummary,
        _ => Strings.Durability_MaximumSummary,
    };

    public static string ExpectedImpact(this DurabilityMode mode) => mode switch
    {
        DurabilityMode.Fast => Strings.Durability_FastImpact,
        DurabilityMode.Durable => Strings.Durability_DurableImpact,
        _ => Strings.Durability_MaximumImpact,
    };

    /// <summary>
    /// Whether this mode asks for durability flushes at all. False only for
    /// <see cref="DurabilityMode.Fast"/>.
    /// </summary>
    public static bool RequestsFlush(this DurabilityMode mode) => mode != DurabilityMode.Fast;

    /// <summary>
    /// Only Maximum writes through. Durable flushes without write-through.
    /// </summary>
    public static bool WritesThrough(this DurabilityMode mode) => mode == DurabilityMode.Maximum;

    /// <summary>
    /// The default branch covers DurableFullFlushUnsupported and any unlisted outcome.
    /// </summary>
    public static string DisplayName(this DurabilityOutcome outcome) => outcome switch
    {
        DurabilityOutcome.FastNoFlush => Strings.DurabilityOutcome_Fast,
        DurabilityOutcome.DurablyCommitted => Strings.DurabilityOutcome_Committed,
        DurabilityOutcome.UncertainDirectoryNotFlushed => Strings.DurabilityOutcome_Uncertain,
        _ => Strings.DurabilityOutcome_FlushUnsupported,
    };

    /// <summary>Whether the file data really reached the stronger storage layer.</summary>
    public static bool FlushCompleted(this DurabilityOutcome outcome) => outcome == DurabilityOutcome.DurablyCommitted;
}

/// <summary>
/// Run-level durability accounting, copied into progress and the summary report.
/// </summary>
public sealed class DurabilitySummary
{
    /// <summary>
    /// The mode the application uses unless a run has been configured otherwise.
    /// </summary>
    public const DurabilityMode Default = DurabilityMode.Durable;

    /// <summary>
    /// Set by the caller; Record never changes it.
    /// </summary>
    public DurabilityMode Mode { get; set; }

    /// <summary>Files whose data reached the stronger storage layer.</summary>
    public int FilesDurablyCommitted { get; set; }

    /// <summary>Files written in fast mode without a durability flush.</summary>
    public int FilesWrittenFastMode { get; set; }

    /// <summary>
    /// Files whose full durable flush completed, but whose destination directory
    /// metadata was not confirmed flushed.
    /// </summary>
    public int FilesUncertainDurability { get; set; }

    public int FileFlushFailures { get; set; }
    public int DirectoryFlushFailures { get; set; }

    /// <summary>
    /// Durable flushes that could not use the stronger storage-layer API. The
    /// fallback flush may still be recorded as fully committed.
    /// </summary>
    public int FlushUnsupportedCount { get; set; }

    public int DirectoryTreeFlushFailures { get; set; }

    /// <summary>
    /// The run-end per-directory fallback is retained as accounting for the final
    /// copy/adopt durability pass. It is not incremented in the normal streaming
    /// path.
    /// </summary>
    public int DirectoriesTreeFlushed { get; set; }

    public double TotalFlushSeconds { get; set; }
    public int FlushCount { get; set; }

    /// <summary>
    /// Zero flushes report 0 rather than dividing by zero.
    /// </summary>
    public double AverageFlushSeconds =>
        FlushCount > 0 ? TotalFlushSeconds / FlushCount : 0;

    /// <summary>
    /// This counts per-file outcomes only. File flush failures, tree flush failures and flush
    /// timing are updated elsewhere. An outcome not listed here is not counted at all.
    /// </summary>
    public void Record(DurabilityOutcome outcome)
    {
        switch (outcome)
        {
            case DurabilityOutcome.FastNoFlush:
                FilesWrittenFastMode++;
                break;
            case DurabilityOutcome.DurablyCommitted:
                FilesDurablyCommitted++;
                break;
            case DurabilityOutcome.UncertainDirectoryNotFlushed:
                FilesUncertainDurability++;
                // A missing directory flush makes the file uncertain and is also counted as a
                // directory failure, so both totals move.
                DirectoryFlushFailures++;
                break;
            case DurabilityOutcome.DurableFullFlushUnsupported:
                FilesUncertainDurability++;
                // An unsupported flush counts as uncertain here, which is enough to make
                // IsFullyDurable false.
                FlushUnsupportedCount++;
                break;
        }
    }

    /// <summary>
    /// Files that completed their copy and verification. This is deliberately
    /// separate from durability classification: a verified file is still
    /// counted even when its fast/durable end state remains uncertain.
    /// </summary>
    public int CommittedFileCount =>
        FilesDurablyCommitted + FilesWrittenFastMode + FilesUncertainDurability;

    /// <summary>
    /// This needs at least one durably committed file, so a run that wrote nothing is never fully
    /// durable.
    /// </summary>
    public bool IsFullyDurable =>
        DurabilityText.RequestsFlush(Mode)
        && FilesWrittenFastMode == 0
        && FilesDurablyCommitted > 0
        && FilesUncertainDurability == 0
        && FileFlushFailures == 0
        && DirectoryFlushFailures == 0
        && DirectoryTreeFlushFailures == 0;
}
