/*
 * Builds a sync plan by comparing a source scan with a destination scan. MakePlan walks the source
 * entries once, in scan order, and filters out case collisions, entries under blocked folders and
 * destination exclusions. Each remaining entry goes to PlanDirectory, PlanSymlink or PlanFile,
 * which add actions to shared lists and raise counters on one shared summary. In Mirror mode,
 * PlanArchived then walks the destination entries and marks those without a source counterpart for
 * archiving, using the source keys collected in the first pass. Finally the lists are joined in a
 * fixed order and returned with the input values passed through.
 */
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Planning;

/// <summary>
/// Holds no state beyond the comparator, so one instance can plan several times; each call to
/// MakePlan builds its lists and summary afresh.
/// </summary>
public sealed class SyncPlanner(FileComparator comparator)
{
    /// <summary>
    /// Decides, for a source entry and its destination counterpart, whether they differ;
    /// PlanSymlink and PlanFile act on its Changed verdict and carry its reason into the action.
    /// </summary>
    private readonly FileComparator _comparator = comparator;

    /// <summary>
    /// Everything the planner needs for one run; MakePlan reads the two scans and the policies, and
    /// copies the root, volume, archive, cloud, staging and free-space values straight into the
    /// plan.
    /// </summary>
    public sealed record Input
    {
        public required Guid ProfileId { get; init; }
        /// <summary>
        /// Only Mirror is tested here: it enables archiving of destination-only items, and it lets
        /// a non-folder standing where a source folder belongs be archived instead of blocking the
        /// folder.
        /// </summary>
        public required SyncMode Mode { get; init; }

        /// The profile ROOTS, not the scanned directory. Actions are relative to these.
        public required string SourceRoot { get; init; }
        public required string DestinationRoot { get; init; }

        /// <summary>
        /// Supplies ordered entries, exclusions, unreadable folders, warnings and an item count;
        /// its ordered entries drive the main loop.
        /// </summary>
        public required ScanResult Source { get; init; }
        /// <summary>
        /// Looked up by match key for each source entry; its exclusions and ordered entries feed
        /// the exclusion filter and the archive pass.
        /// </summary>
        public required ScanResult Destination { get; init; }

        /// <summary>
        /// Passed through to the plan unchanged; planning does not read the volume fields.
        /// </summary>
        public VolumeIdentity? SourceVolume { get; init; }
        public VolumeIdentity? DestinationVolume { get; init; }
        public bool IsSameVolume { get; init; }

        /// Destination free space at the moment of planning. 0 when unknown.
        public long DestinationFreeBytes { get; init; }

        /// Drives the case-collision check. macOS destinations are almost always case-insensitive.
        public bool DestinationCaseSensitive { get; init; }

        /// <summary>
        /// Passed through to the plan; of the archive settings, this class reads only
        /// ArchiveIsOnDestinationVolume, and only for a warning.
        /// </summary>
        public string? ArchiveRoot { get; init; }
        /// <summary>
        /// Defaults to true, so the other-drive archive warning appears only when a caller sets
        /// this to false and something is to be archived.
        /// </summary>
        public bool ArchiveIsOnDestinationVolume { get; init; } = true;

        /// Symlinks were already folded into the source entries; hardlinks can only be warned about.
        public IReadOnlyList<SyncWarning> PreflightWarnings { get; init; } = [];

        /// <summary>
        /// With WarnAndSkip, source files marked IsDataless that have no unchanged counterpart are
        /// skipped; any other value counts them as downloads and plans them like ordinary files.
        /// </summary>
        public OnlineOnlyPolicy OnlineOnlyPolicy { get; init; } = OnlineOnlyPolicy.WarnAndSkip;

        /// Cloud-sync folders involved. Null when neither folder is under a cloud sync root.
        public CloudFolderInfo? SourceCloud { get; init; }
        public CloudFolderInfo? DestinationCloud { get; init; }

        /// Where staging migration puts its copies.
        public string? StagingDirectory { get; init; }

        /// Free space on the source volume; drives the data-availability estimate. Null = unknown.
        public long? SourceFreeBytes { get; init; }
    }

    /// <summary>
    /// Cancellation is checked per entry in both the source loop and the archive loop and throws,
    /// so a cancelled call returns no partial plan.
    /// </summary>
    public SyncPlan MakePlan(Input input, CancellationToken cancellationToken = default)
    {
        var directoryActions = new List<SyncAction>();
        var fileActions = new List<SyncAction>();
        var archiveActions = new List<SyncAction>();
        var informationalActions = new List<SyncAction>();
        var summary = new SyncPlanSummary();
        // Preflight warnings come first, then source and destination scan warnings, then the
        // warnings raised while planning, and the final list keeps that order.
        var warnings = new List<SyncWarning>(input.PreflightWarnings);
        warnings.AddRange(input.Source.Warnings);
        warnings.AddRange(input.Destination.Warnings);

        // These counts come straight from the scans, so they include entries that the planner
        // later skips or reports as errors.
        summary.TotalSourceItemsScanned = input.Source.ItemCount;
        summary.TotalDestinationItemsScanned = input.Destination.ItemCount;

        var caseSensitive = input.DestinationCaseSensitive;
        // Maps each source match key to the first path that produced it; it detects collisions
        // here and later tells PlanArchived which destination items still have a source
        // counterpart.
        var sourceKeys = new Dictionary<string, RelativePath>(StringComparer.Ordinal);

        // Source folders whose destination counterpart is not a folder; items below them
        // are reported as errors instead of being planned.
        var blockedFolders = new HashSet<string>(StringComparer.Ordinal);
        // The span lookup lets IsBelowAny test ancestor prefixes without allocating substrings; it
        // stays bound to blockedFolders, so folders that PlanDirectory adds later are seen.
        var blockedLookup = blockedFolders.GetAlternateLookup<ReadOnlySpan<char>>();

        var destinationExclusions = new Dictionary<string, ExcludedItem>(StringComparer.Ordinal);
        foreach (var item in input.Destination.Excluded)
        {
            // TryAdd keeps the first excluded item when two share a match key.
            destinationExclusions.TryAdd(item.Path.MatchKey(caseSensitive), item);
        }
        // Key list hoisted with a span lookup: the prefix walk below would otherwise build
        // one string per ancestor for every source entry.
        var destinationExclusionKeys = new HashSet<string>(destinationExclusions.Keys, StringComparer.Ordinal);
        var destinationExclusionLookup = destinationExclusionKeys.GetAlternateLookup<ReadOnlySpan<char>>();

        // Source folders that were not descended into. Destination items below them are
        // never archived, since their source counterparts could not be examined.
        var unscannedFolders = new List<string>();

        // Blocking depends on this order: an entry is caught by IsBelowAny only if its blocked
        // ancestor was planned earlier in the loop.
        foreach (var entry in input.Source.OrderedEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = entry.RelativePath.MatchKey(caseSensitive);

            // A symlink or package carrying the directory attribute was not descended into, so its
            // key is kept for PlanArchived to protect destination items beneath it; the entry
            // itself still goes through the checks below.
            if (entry.Kind is EntryKind.SymbolicLink or EntryKind.Package &&
                (entry.Attributes & FileAttributes.Directory) != 0)
            {
                unscannedFolders.Add(key);
            }

            // A later source entry that maps to a key already seen, such as two names differing
            // only in case on a case-insensitive destination, becomes an error; the first one seen
            // stays planned.
            if (sourceKeys.TryGetValue(key, out var clashingSource))
            {
                warnings.Add(new SyncWarning
                {
                    Category = SyncWarning.WarningCategory.CaseCollision,
                    RelativePath = entry.RelativePath,
                    Message = string.Format(Strings.Plan_CaseCollision, entry.RelativePath),
                });
                // The error's reason names the path already holding the key, so the report shows
                // which item it clashed with.
                informationalActions.Add(new SyncAction
                {
                    Type = SyncActionType.Error,
                    RelativePath = entry.RelativePath,
                    Reason = new SyncActionReason.CaseCollision(clashingSource.Value),
                    SourceEntry = entry,
                });
                summary.ErrorCount++;
                continue;
            }
            // The key is recorded before the blocked and exclusion checks, so even entries that
            // end as errors or skips keep their destination counterparts out of the archive pass.
            sourceKeys[key] = entry.RelativePath;

            // Example: with "photos" blocked, the key "photos/2020/a.jpg" is checked against
            // "photos" and then "photos/2020"; it matches the first, so it becomes a
            // MissingParentDirectory error.
            if (blockedFolders.Count > 0 && IsBelowAny(key, blockedLookup))
            {
                summary.ErrorCount++;
                informationalActions.Add(new SyncAction
                {
                    Type = SyncActionType.Error,
                    RelativePath = entry.RelativePath,
                    Reason = new SyncActionReason.MissingParentDirectory(),
                    SourceEntry = entry,
                });
                continue;
            }

            if (destinationExclusions.Count > 0)
            {
                // The source item sits exactly on a path excluded in the destination, so it is
                // reported as excluded, with the destination's reason, and also raises a warning.
                if (destinationExclusions.TryGetValue(key, out var destinationItem))
                {
                    summary.ItemsExcluded++;
                    informationalActions.Add(new SyncAction
                    {
                        Type = SyncActionType.ExcludeItem,
                        RelativePath = entry.RelativePath,
                        Reason = destinationItem.Reason,
                        SourceEntry = entry,
                    });
                    warnings.Add(new SyncWarning
                    {
                        Category = SyncWarning.WarningCategory.Other,
                        RelativePath = entry.RelativePath,
                        Message = string.Format(Strings.Plan_ExcludedInDestination, entry.RelativePath, destinationItem.Reason.DisplayText),
                    });
                    continue;
                }
                // Items below a folder excluded in the destination are dropped with no action or
                // warning.
                if (IsBelowAny(key, destinationExclusionLookup))
                {
                    continue;
                }
            }

            // A miss leaves destinationEntry null, which each Plan method treats as not present in
            // the destination.
            input.Destination.EntriesByKey.TryGetValue(key, out var destinationEntry);
            switch (entry.Kind)
            {
                case EntryKind.Directory:
                    PlanDirectory(entry, destinationEntry, key, blockedFolders, directoryActions, archiveActions, informationalActions, warnings, summary, input.Mode);
                    break;

                case EntryKind.SymbolicLink:
                    PlanSymlink(entry, destinationEntry, fileActions, informationalActions, summary);
                    break;

                case EntryKind.RegularFile:
                    PlanFile(entry, destinationEntry, input.OnlineOnlyPolicy, fileActions, informationalActions, warnings, summary);
                    break;

                // Every other kind, packages included, is recorded as unsupported; a missing
                // reason falls back to UnknownType.
                default:
                    summary.ItemsUnsupported++;
                    informationalActions.Add(new SyncAction
                    {
                        Type = SyncActionType.SkipUnsupportedItem,
                        RelativePath = entry.RelativePath,
                        Reason = new SyncActionReason.UnsupportedFileType(entry.UnsupportedReason ?? UnsupportedReason.UnknownType),
                        SourceEntry = entry,
                    });
                    break;
            }
        }

        // Skipped online-only files get one combined warning with their count and total size, not
        // one warning per file.
        if (summary.FilesSkippedOnlineOnly > 0)
        {
            warnings.Add(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.OnlineOnlyFile,
                Message = string.Format(
                    Strings.Plan_OnlineOnlySkipped,
                    summary.FilesSkippedOnlineOnly,
                    ByteFormatter.Format(summary.BytesSkippedOnlineOnly)),
            });
        }

        // Counts destination files that are themselves online-only; this feeds the summary only
        // and plans nothing.
        summary.DestinationOnlineOnlyFiles = input.Destination.OrderedEntries.Count(
            entry => entry.Kind == EntryKind.RegularFile && entry.IsDataless);

        // Source exclusions are reported without a source entry, and they count toward
        // ItemsExcluded together with the destination exclusions matched above.
        foreach (var item in input.Source.Excluded)
        {
            summary.ItemsExcluded++;
            informationalActions.Add(new SyncAction
            {
                Type = SyncActionType.ExcludeItem,
                RelativePath = item.Path,
                Reason = item.Reason,
            });
        }

        // Outside Mirror mode, nothing is archived for being absent from the source.
        if (input.Mode == SyncMode.Mirror)
        {
            PlanArchived(input, sourceKeys, summary, warnings, archiveActions, cancellationToken, unscannedFolders);
        }

        // Read after PlanArchived, because that pass can still add the unreadable-folder and
        // other-drive warnings.
        summary.WarningCount = warnings.Count;

        // Directories shallowest first, then files, then removals deepest first,
        // then the informational items.
        var orderedActions = new List<SyncAction>(
            directoryActions.Count + fileActions.Count + archiveActions.Count + informationalActions.Count);
        // Shallowest directories first means a parent folder is created before any child folder
        // inside it.
        orderedActions.AddRange(directoryActions.OrderBy(action => action.RelativePath.Depth)
            .ThenBy(action => action.RelativePath));
        orderedActions.AddRange(fileActions.OrderBy(action => action.RelativePath));
        // Deepest archives first means contents are moved aside before the folder that holds them.
        orderedActions.AddRange(archiveActions.OrderByDescending(action => action.RelativePath.Depth)
            .ThenByDescending(action => action.RelativePath));
        // Errors, skips, exclusions and unchanged items come last, sorted by path only.
        orderedActions.AddRange(informationalActions.OrderBy(action => action.RelativePath));

        return new SyncPlan
        {
            ProfileId = input.ProfileId,
            Mode = input.Mode,
            SourceRoot = input.SourceRoot,
            DestinationRoot = input.DestinationRoot,
            Actions = orderedActions,
            Summary = summary,
            Warnings = warnings,
            SourceVolume = input.SourceVolume,
            DestinationVolume = input.DestinationVolume,
            IsSameVolume = input.IsSameVolume,
            DestinationFreeBytes = input.DestinationFreeBytes,
            ArchiveRoot = input.ArchiveRoot,
            ArchiveIsOnDestinationVolume = input.ArchiveIsOnDestinationVolume,
            SourceCloud = input.SourceCloud,
            DestinationCloud = input.DestinationCloud,
            StagingDirectory = input.StagingDirectory,
            SourceFreeBytes = input.SourceFreeBytes,
        };
    }

    /// <summary>
    /// Shared by files and symlinks whose comparison found no change; the action carries both
    /// entries, so the plan shows what was matched.
    /// </summary>
    private static SyncAction Unchanged(FileSystemEntry source, FileSystemEntry destination) => new()
    {
        Type = SyncActionType.PreserveUnchangedFile,
        RelativePath = source.RelativePath,
        Reason = new SyncActionReason.IdenticalMetadata(),
        SourceEntry = source,
        DestinationEntry = destination,
    };

    /// <summary>
    /// Tests only proper ancestors: it checks each prefix that ends just before a '/', never the
    /// whole key. For "a/b/c" it checks "a" and then "a/b", so a key equal to a listed folder is
    /// not below it, and a key without '/' returns false.
    /// </summary>
    private static bool IsBelowAny(string key, HashSet<string>.AlternateLookup<ReadOnlySpan<char>> folders)
    {
        for (var separator = key.IndexOf('/'); separator >= 0; separator = key.IndexOf('/', separator + 1))
        {
            if (folders.Contains(key.AsSpan(0, separator)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The key is the entry's match key; it is added to blockedFolders when the folder cannot be
    /// put in place.
    /// </summary>
    private void PlanDirectory(FileSystemEntry entry, FileSystemEntry? destinationEntry, string key, HashSet<string> blockedFolders, List<SyncAction> directoryActions, List<SyncAction> archiveActions, List<SyncAction> informationalActions, List<SyncWarning> warnings, SyncPlanSummary summary, SyncMode mode)
    {
        if (destinationEntry is null)
        {
            summary.DirectoriesToCreate++;
            directoryActions.Add(new SyncAction
            {
                Type = SyncActionType.CreateDirectory,
                RelativePath = entry.RelativePath,
                Reason = new SyncActionReason.NotPresentInDestination(),
                SourceEntry = entry,
            });
            return;
        }

        // A folder already in place needs nothing.
        if (destinationEntry.Kind == EntryKind.Directory)
        {
            return;
        }

        // Another kind of item stands where the folder needs to be. Mirror moves it aside;
        // other modes block the subtree below and report the item.
        var reason = new SyncActionReason.TypeChanged(destinationEntry.Kind, EntryKind.Directory);
        // Example: for source folder "docs" with a file named "docs" in the destination, Mirror
        // archives the file, adding its size to BytesToArchive, and also plans CreateDirectory at
        // the same path, counting both.
        if (mode == SyncMode.Mirror)
        {
            summary.ItemsToArchive++;
            summary.BytesToArchive += destinationEntry.Size;
            archiveActions.Add(new SyncAction
            {
                Type = SyncActionType.ArchiveDestinationItem,
                RelativePath = entry.RelativePath,
                Reason = reason,
                DestinationEntry = destinationEntry,
            });
            summary.DirectoriesToCreate++;
            directoryActions.Add(new SyncAction
            {
                Type = SyncActionType.CreateDirectory,
                RelativePath = entry.RelativePath,
                Reason = reason,
                SourceEntry = entry,
            });
            return;
        }

        // Blocking the key makes MakePlan turn every later entry below it into a
        // MissingParentDirectory error instead of planning it.
        blockedFolders.Add(key);
        summary.ErrorCount++;

        informationalActions.Add(new SyncAction
        {
            Type = SyncActionType.Error,
            RelativePath = entry.RelativePath,
            Reason = reason,
            SourceEntry = entry,
            DestinationEntry = destinationEntry,
        });

        warnings.Add(new SyncWarning
        {
            Category = SyncWarning.WarningCategory.Other,
            RelativePath = entry.RelativePath,
            Message = string.Format(Strings.Plan_FolderBlocked, entry.RelativePath, EntryKindText.InlineName(destinationEntry.Kind)),
        });
    }

    /// <summary>
    /// A missing counterpart yields CreateSymlink; any existing counterpart, of whatever kind, is
    /// passed to the comparator.
    /// </summary>
    private void PlanSymlink(FileSystemEntry entry, FileSystemEntry? destinationEntry, List<SyncAction> fileActions, List<SyncAction> informationalActions, SyncPlanSummary summary)
    {
        if (destinationEntry is null)
        {
            summary.SymlinksToCreate++;
            fileActions.Add(new SyncAction
            {
                Type = SyncActionType.CreateSymlink,
                RelativePath = entry.RelativePath,
                Reason = new SyncActionReason.NotPresentInDestination(),
                SourceEntry = entry,
            });
            return;
        }

        // Any verdict other than Changed counts as unchanged, and unchanged symlinks are counted
        // under FilesUnchanged.
        if (_comparator.Compare(entry, destinationEntry) is FileComparator.Verdict.Changed changed)
        {
            summary.SymlinksToUpdate++;
            fileActions.Add(new SyncAction
            {
                Type = SyncActionType.ReplaceSymlink,
                RelativePath = entry.RelativePath,
                Reason = changed.Reason,
                SourceEntry = entry,
                DestinationEntry = destinationEntry,
            });
        }
        else
        {
            summary.FilesUnchanged++;
            informationalActions.Add(Unchanged(entry, destinationEntry));
        }
    }

    private void PlanFile(FileSystemEntry entry, FileSystemEntry? destinationEntry, OnlineOnlyPolicy onlineOnlyPolicy, List<SyncAction> fileActions, List<SyncAction> informationalActions, List<SyncWarning> warnings, SyncPlanSummary summary)
    {
        // An online-only source file takes one of three routes: it matches the destination
        // unchanged, it is skipped under WarnAndSkip, or it is counted for download and then
        // planned like any other file.
        if (entry.IsDataless)
        {
            // The unchanged route only raises OnlineOnlyFilesUnchanged and falls through; the
            // comparison below then runs again, so the file also counts under FilesUnchanged and
            // gets a PreserveUnchangedFile action.
            if (destinationEntry is not null && _comparator.Compare(entry, destinationEntry).IsUnchanged)
            {
                summary.OnlineOnlyFilesUnchanged++;
            }
            else if (onlineOnlyPolicy == OnlineOnlyPolicy.WarnAndSkip)
            {
                summary.FilesSkippedOnlineOnly++;
                summary.BytesSkippedOnlineOnly += entry.Size;
                informationalActions.Add(new SyncAction
                {
                    Type = SyncActionType.SkipOnlineOnlyFile,
                    RelativePath = entry.RelativePath,
                    Reason = new SyncActionReason.OnlineOnlyInSource(),
                    SourceEntry = entry,
                    DestinationEntry = destinationEntry,
                });
                return;
            }
            else
            {
                // The download totals come on top of the transfer totals that the copy or replace
                // path below adds for the same file.
                summary.FilesToDownload++;
                summary.BytesToDownload += entry.Size;
            }
        }

        if (destinationEntry is null)
        {
            summary.FilesToCopy++;
            summary.BytesToTransfer += entry.Size;
            // LargestFileBytes keeps the largest single transfer, whether new or replaced;
            // unchanged and skipped files never change it.
            summary.LargestFileBytes = Math.Max(summary.LargestFileBytes, entry.Size);
            fileActions.Add(new SyncAction
            {
                Type = SyncActionType.CopyNewFile,
                RelativePath = entry.RelativePath,
                Reason = new SyncActionReason.NotPresentInDestination(),
                SourceEntry = entry,
                ExpectedBytes = entry.Size,
            });
            return;
        }

        if (_comparator.Compare(entry, destinationEntry) is not FileComparator.Verdict.Changed changed)
        {
            summary.FilesUnchanged++;
            informationalActions.Add(Unchanged(entry, destinationEntry));
            return;
        }

        summary.FilesToUpdate++;
        summary.BytesToTransfer += entry.Size;
        // BytesBeingReplaced sums the current destination sizes, while BytesToTransfer sums the
        // incoming source sizes; replacing a 3 MB file with a 5 MB one adds 5 MB to the first and
        // 3 MB to the second, respectively 5 to transfer and 3 to replaced.
        summary.BytesBeingReplaced += destinationEntry.Size;
        summary.LargestFileBytes = Math.Max(summary.LargestFileBytes, entry.Size);
        // An ambiguous timestamp difference still replaces the file, but it also raises the
        // destination-newer warning for that path.
        if (changed.Reason is SyncActionReason.TimestampsDifferAmbiguously)
        {
            warnings.Add(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.Other,
                RelativePath = entry.RelativePath,
                Message = string.Format(Strings.Plan_DestinationNewer, entry.RelativePath),
            });
        }
        fileActions.Add(new SyncAction
        {
            Type = SyncActionType.ReplaceChangedFile,
            RelativePath = entry.RelativePath,
            Reason = changed.Reason,
            SourceEntry = entry,
            DestinationEntry = destinationEntry,
            ExpectedBytes = entry.Size,
        });
    }

    private void PlanArchived(Input input, Dictionary<string, RelativePath> sourceKeys, SyncPlanSummary summary, List<SyncWarning> warnings, List<SyncAction> archiveActions, CancellationToken cancellationToken, List<string> unscannedFolders)
    {
        // Keys under an unscanned folder are withheld from archival even though they are
        // absent from the source — their source counterpart could not be examined, so it
        // is exactly as likely to exist as the destination item is to be an update.
        var caseSensitive = input.DestinationCaseSensitive;

        // sourceExclusions stops archiving of the exact key, and protectedFolders stops archiving
        // of anything below it; both get the same keys. An excluded "cache" therefore keeps both
        // "cache" and "cache/tmp/x" in the destination.
        var sourceExclusions = new HashSet<string>(StringComparer.Ordinal);
        var protectedFolders = new HashSet<string>(StringComparer.Ordinal);
        var protectedLookup = protectedFolders.GetAlternateLookup<ReadOnlySpan<char>>();
        var sourceRootUnreadable = false;
        foreach (var item in input.Source.Excluded)
        {
            var key = item.Path.MatchKey(caseSensitive);
            sourceExclusions.Add(key);
            protectedFolders.Add(key);
        }
        foreach (var path in input.Source.UnreadableDirectories)
        {
            if (path.IsRoot)
            {
                // Everything under the source is unaccounted for; nothing is archived.
                sourceRootUnreadable = true;
            }
            else
            {
                var key = path.MatchKey(caseSensitive);
                sourceExclusions.Add(key);
                protectedFolders.Add(key);
            }
        }
        // Folders the tool could not scan are treated exactly like folders matching an
        // exclusion pattern.
        foreach (var key in unscannedFolders)
        {
            sourceExclusions.Add(key);
            protectedFolders.Add(key);
        }

        // One warning covers every unreadable folder, and its count includes the root when the
        // root is unreadable.
        if (input.Source.UnreadableDirectories.Count > 0)
        {
            warnings.Add(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.PermissionDenied,
                Message = string.Format(Strings.Plan_UnreadableFolders, input.Source.UnreadableDirectories.Count),
            });
        }

        // Skipping the walk leaves any archive actions that PlanDirectory already made for type
        // changes in place.
        if (!sourceRootUnreadable)
        {
            foreach (var entry in input.Destination.OrderedEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var key = entry.RelativePath.MatchKey(caseSensitive);
                // Keys present in the source, including those that ended as errors or skips, are
                // never archived.
                if (sourceKeys.ContainsKey(key) || sourceExclusions.Contains(key))
                {
                    continue;
                }
                if (protectedFolders.Count > 0 && IsBelowAny(key, protectedLookup))
                {
                    continue;
                }

                // Items covered by the built-in exclusions are never archived.
                if (ExclusionEngine.ContainsBuiltInComponent(entry.RelativePath))
                {
                    continue;
                }

                summary.ItemsToArchive++;
                summary.BytesToArchive += entry.Size;
                archiveActions.Add(new SyncAction
                {
                    Type = SyncActionType.ArchiveDestinationItem,
                    RelativePath = entry.RelativePath,
                    Reason = new SyncActionReason.NotPresentInSource(),
                    DestinationEntry = entry,
                });
            }
        }

        // ItemsToArchive also includes the type-change archives from PlanDirectory, so this
        // warning can appear even when the destination walk was skipped.
        if (!input.ArchiveIsOnDestinationVolume && summary.ItemsToArchive > 0)
        {
            warnings.Add(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.ArchiveOnDifferentVolume,
                Message = string.Format(Strings.Plan_ArchiveOtherDrive, ByteFormatter.Format(summary.BytesToArchive)),
            });
        }
    }
}
