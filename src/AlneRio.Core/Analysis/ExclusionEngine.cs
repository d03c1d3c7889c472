using AlneRio.Core.Domain;
using AlneRio.Core.Filtering;
using AlneRio.Core.Recovery;

namespace AlneRio.Core.Analysis;

/// <summary>
/// Decides which scanned items a sync leaves alone: the profile's exclusion rules, its hidden-file policy, and the
/// built-in exclusions that are never synced — the archive folder, partial copy files and system folders.
/// </summary>
public sealed class ExclusionEngine(List<ExclusionRule> rules, HiddenFilePolicy hiddenFilePolicy)
{
    /// <summary>
    /// Disabled and invalid rules are dropped once, here; later changes to the list passed in have
    /// no effect.
    /// </summary>
    private readonly List<ExclusionRule> _rules = rules.Where(rule => rule.IsEnabled && rule.IsValid).ToList();

    /// <summary>Archive folder names written by earlier builds.</summary>
    public static IEnumerable<string> LegacyArchiveDirectoryNames { get; } = [".SpikeSync-Archive"];

    /// <summary>
    /// Matched case-insensitively. The ".Trash-" prefix below is matched case-sensitively.
    /// </summary>
    private static readonly string[] SystemFolderNames =
        ["lost+found", ".Trash", ".Trashes", "$RECYCLE.BIN", "System Volume Information", ".Spotlight-V100", ".fseventsd"];

    /// <summary>A folder the system keeps for itself on a volume: lost+found, the trash, and their kind.</summary>
    public static bool IsSystemFolderName(string name) =>
        SystemFolderNames.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.StartsWith(".Trash-", StringComparison.Ordinal);

    /// <summary>
    /// The current archive name and the legacy names are all matched case-insensitively.
    /// </summary>
    private static bool IsArchiveDirectoryName(string name) =>
        string.Equals(name, SyncCoordinator.ArchiveDirectoryName, StringComparison.OrdinalIgnoreCase)
        || LegacyArchiveDirectoryNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether any component of the path is covered by a built-in exclusion.</summary>
    public static bool ContainsBuiltInComponent(RelativePath path) =>
        path.Components.Any(name => IsArchiveDirectoryName(name) || IsSystemFolderName(name) || PartialFileNaming.IsPartialName(name));

    /// <summary>Why the entry is left out of the sync, or null when it takes part.</summary>
    public SyncActionReason? Exclusion(FileSystemEntry entry)
    {
        var name = entry.RelativePath.LastComponent;
        var isDirectory = entry.Kind == EntryKind.Directory;
        // Built-in names apply to directories only; a file with such a name goes on to the rules.
        // Order decides the reported reason: built-in first, then the first matching rule in list
        // order, then the hidden-file policy.
        if (isDirectory && (IsArchiveDirectoryName(name) || IsSystemFolderName(name)))
        {
            return new SyncActionReason.SystemFolder(name);
        }

        if (_rules.FirstOrDefault(rule => RulePathMatcher.Matches(rule, entry.RelativePath, isDirectory)) is { } matched)
        {
            return new SyncActionReason.MatchedExclusionRule(matched.DisplayDescription);
        }

        return hiddenFilePolicy == HiddenFilePolicy.Exclude && entry.IsHidden
            ? new SyncActionReason.HiddenFileSkipped()
            : null;
    }
}
