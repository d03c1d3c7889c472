using System.Security;

using AlneRio.Core.Domain;
using AlneRio.Core.Filtering;

namespace AlneRio.Core.Analysis;

/// <summary>
/// Reports progress while one endpoint is being walked.
/// </summary>
public sealed record ScanProgress(
    EndpointRole Role,
    int ItemsFound,
    int DirectoriesScanned,
    RelativePath? CurrentRelativePath);

/// <summary>
/// One item that scanning filtered out deliberately.
/// </summary>
public sealed record ExcludedItem(RelativePath Path, bool IsDirectory, SyncActionReason Reason)
{
    public string RuleDescription =>
        Reason is SyncActionReason.MatchedExclusionRule rule ? rule.Description : Reason.DisplayText;
}

/// <summary>
/// Two entries whose paths differ only in letter case.
/// </summary>
public sealed record NameCollision(RelativePath Kept, RelativePath Collided);

/// <summary>
/// The outcome of walking one endpoint.
/// </summary>
public sealed record ScanResult
{
    /// <summary><see cref="RelativePath.CaseInsensitiveKey"/> -> entry.</summary>
    public required IReadOnlyDictionary<string, FileSystemEntry> EntriesByKey { get; init; }

    /// <summary>Every scanned entry, in walk order.</summary>
    public required IReadOnlyList<FileSystemEntry> OrderedEntries { get; init; }

    public IReadOnlyList<ExcludedItem> Excluded { get; init; } = [];
    public IReadOnlyList<SyncWarning> Warnings { get; init; } = [];

    public int DirectoriesScanned { get; init; }
    public IReadOnlyList<NameCollision> CaseCollisions { get; init; } = [];

    /// <summary>Directories that could not be listed.</summary>
    public IReadOnlyList<RelativePath> UnreadableDirectories { get; init; } = [];

    public int ItemCount => OrderedEntries.Count;
}
