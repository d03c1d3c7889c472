/*
 * Walks one endpoint's tree depth-first from a root using an explicit stack. For each folder it
 * asks the file system for the children, sorts them, and drops partial copy files and excluded
 * items before keeping the rest. Kept entries go both into a walk-order list and into a dictionary
 * keyed by match key, where a repeated key is logged as a collision instead of replacing the first
 * entry. Folders that cannot be listed are recorded and warned about without stopping the walk. On
 * the source side, kept entries can also raise link, hard-link or sparse-file warnings.
 */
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
    /// <summary>
    /// Gives the matched rule's own description when a rule caused the exclusion, otherwise the
    /// reason's general display text.
    /// </summary>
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

/// <summary>
/// Walks one endpoint: every item below the root, without following links or crossing mount points,
/// leaving out what the <see cref="ExclusionEngine"/> excludes and, silently, partial copy files.
/// </summary>
public sealed class SyncScanner(FileSystem.IFileSystem fileSystem, ExclusionEngine exclusions)
{
    public ScanResult Scan(
        string root,
        EndpointRole role,
        bool caseSensitive,
        Action<ScanProgress>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Keys are compared ordinally, so whether letter case matters depends only on the key that
        // MatchKey returns for the caseSensitive flag.
        var byKey = new Dictionary<string, FileSystemEntry>(StringComparer.Ordinal);
        var ordered = new List<FileSystemEntry>();
        var excluded = new List<ExcludedItem>();
        var warnings = new List<SyncWarning>();
        var collisions = new List<NameCollision>();
        var unreadable = new List<RelativePath>();
        var directoriesScanned = 0;
        var isSource = role == EndpointRole.Source;

        void Warn(SyncWarning.WarningCategory category, RelativePath path, SyncActionReason reason) =>
            warnings.Add(new SyncWarning { Category = category, RelativePath = path, Message = reason.DisplayText });

        // An explicit stack instead of recursion, so a deep tree does not deepen the call stack.
        var pending = new Stack<(string FullPath, RelativePath RelativePath)>();
        pending.Push((root, RelativePath.Root));
        while (pending.TryPop(out var folder))
        {
            // Checked once per folder, so cancellation takes effect only after the current
            // folder's children are all handled.
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<FileSystemEntry> children;
            try
            {
                children = fileSystem.Children(folder.FullPath, folder.RelativePath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(folder.RelativePath);
                // Only EACCES or EPERM count as permission denied; any other IO failure becomes a
                // generic scan error.
                var denied = FileSystem.FileSystemError.ErrnoOf(error) is FileSystem.FileSystemError.EACCES or FileSystem.FileSystemError.EPERM;
                Warn(denied ? SyncWarning.WarningCategory.PermissionDenied : SyncWarning.WarningCategory.ScanError, folder.RelativePath,
                    denied ? new SyncActionReason.PermissionDenied(error.Message) : new SyncActionReason.ScanFailure(error.Message));
                // Skipping here leaves the folder out of DirectoriesScanned and sends no progress
                // report for it.
                continue;
            }

            directoriesScanned++;
            var subfolders = new List<(string, RelativePath)>();
            // Sorting makes the order within a folder stable, and with the reversed push below the
            // whole walk comes out in pre-order.
            foreach (var entry in children.OrderBy(child => child.RelativePath))
            {
                var name = entry.RelativePath.LastComponent;
                // Partial copy names are skipped only for non-directories, and they are not listed
                // in Excluded.
                if (entry.Kind != EntryKind.Directory && Recovery.PartialFileNaming.IsPartialName(name))
                {
                    continue;
                }

                // An excluded directory is never pushed, so nothing beneath it is listed or
                // reported.
                if (exclusions.Exclusion(entry) is { } reason)
                {
                    excluded.Add(new ExcludedItem(entry.RelativePath, entry.Kind == EntryKind.Directory, reason));
                    continue;
                }

                ordered.Add(entry);
                // The first entry for a key keeps the dictionary slot. A later match, such as
                // "photos" after "Photos" in a case-insensitive scan, still goes into the ordered
                // list, is recorded as a collision and, if it is a folder, is still walked.
                if (!byKey.TryAdd(entry.RelativePath.MatchKey(caseSensitive), entry))
                {
                    collisions.Add(new NameCollision(byKey[entry.RelativePath.MatchKey(caseSensitive)].RelativePath, entry.RelativePath));
                }

                // Only real directories are descended into, so symbolic links are never followed.
                // The else-chain raises at most one warning per entry, in the order escaping link,
                // then hard link, then sparse file.
                if (entry.Kind == EntryKind.Directory)
                {
                    subfolders.Add((Path.Join(folder.FullPath, name), entry.RelativePath));
                }
                else if (isSource && entry.Kind == EntryKind.SymbolicLink && EscapesRoot(entry))
                {
                    Warn(SyncWarning.WarningCategory.SymlinkEscape, entry.RelativePath, new SyncActionReason.SymlinkEscapesSourceTree(entry.SymlinkTarget ?? ""));
                }
                else if (isSource && entry.IsHardLinked)
                {
                    Warn(SyncWarning.WarningCategory.HardLink, entry.RelativePath, new SyncActionReason.HardLinkNotPreserved(entry.HardLinkCount));
                }
                else if (isSource && entry.IsLikelySparse)
                {
                    Warn(SyncWarning.WarningCategory.SparseFile, entry.RelativePath, new SyncActionReason.SparseFileMayExpand());
                }
            }

            // Pushed in reverse so the walk visits folders in name order.
            for (var index = subfolders.Count - 1; index >= 0; index--)
            {
                pending.Push(subfolders[index]);
            }

            // ItemsFound is the running total of kept entries across all folders so far, not just
            // this one.
            onProgress?.Invoke(new ScanProgress(role, ordered.Count, directoriesScanned, folder.RelativePath));
        }

        return new ScanResult
        {
            EntriesByKey = byKey,
            OrderedEntries = ordered,
            Excluded = excluded,
            Warnings = warnings,
            DirectoriesScanned = directoriesScanned,
            CaseCollisions = collisions,
            UnreadableDirectories = unreadable,
        };
    }

    /// <summary>Whether a link's stored target leads outside the scanned tree: an absolute target, or more ".." than the link is deep.</summary>
    private static bool EscapesRoot(FileSystemEntry link)
    {
        var target = link.SymlinkTarget ?? "";
        // A target starting with '/' is absolute and always counts as outside the tree. An empty
        // or missing target yields no parts and counts as inside.
        if (target.StartsWith('/'))
        {
            return true;
        }

        // The count starts at the number of folders above the link. With Depth 3 it starts at 2,
        // so "../../../x" drops to -1 on the third ".." and escapes, while "../c" goes to 1 and
        // then 2 and stays inside.
        var depth = link.RelativePath.Depth - 1;
        foreach (var part in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            depth += part switch { ".." => -1, "." => 0, _ => 1 };
            if (depth < 0)
            {
                return true;
            }
        }

        return false;
    }
}
