using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Recovery;

/// <summary>
/// Detects and removes stale copy artifacts. It deletes only classified partial copy files, identified by their own markers.
/// </summary>
public sealed class PartialFileRecovery
{
    /// <summary>The default recency threshold: a partial file is only suspected to be an orphan after it has been untouched longer than any realistic copy of it takes.</summary>
    public static readonly TimeSpan DefaultRecentThreshold = TimeSpan.FromHours(24);

    private readonly IFileSystem _fileSystem;
    private readonly FaultController _faults;

    /// <param name="recentThreshold">The recency threshold. Anything touched that recently is <see cref="PartialFileClassification.RecentOrphan"/> and cannot be deleted.</param>
    public PartialFileRecovery(IFileSystem fileSystem, TimeSpan? recentThreshold = null, FaultController? faults = null)
    {
        _fileSystem = fileSystem;
        RecentThreshold = recentThreshold ?? DefaultRecentThreshold;
        _faults = faults ?? FaultController.Disabled;
    }

    /// <summary>The recency threshold in force.</summary>
    public TimeSpan RecentThreshold { get; }

    /// <summary>
    /// Walks the destination and reports every partial copy file found.
    /// </summary>
    /// <param name="destinationRoot">The folder to search.</param>
    /// <param name="activeRunTag">
    /// The copy run that is in flight now, whose partial files are live and must not be offered for deletion. Null when
    /// nothing is running.
    /// </param>
    public IReadOnlyList<PartialFileRecord> Discover(
        string destinationRoot,
        string? activeRunTag = null,
        CancellationToken cancellationToken = default)
    {
        // One instant is used for the whole walk, so every record is aged against the same clock
        // reading.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<PartialFileRecord> found = [];

        // Breadth-first: records come out folder by folder, nearer folders first.
        Queue<(string FullPath, RelativePath RelativePath)> pending = new();
        pending.Enqueue((destinationRoot, RelativePath.Root));

        while (pending.TryDequeue(out (string FullPath, RelativePath RelativePath) folder))
        {
            // Cancellation throws out of Discover, and nothing found so far is returned.
            cancellationToken.ThrowIfCancellationRequested();

            IReadOnlyList<FileSystemEntry> children;
            try
            {
                // A folder that cannot be listed is dropped without a record, so the result can be
                // short.
                children = _fileSystem.Children(folder.FullPath, folder.RelativePath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An unreadable subtree passes over; one bad folder is not the whole destination's problem.
                continue;
            }

            // Sorted so the same tree always yields the same order.
            foreach (FileSystemEntry child in children.OrderBy(child => child.RelativePath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string childName = child.RelativePath.LastComponent;
                string childFullPath = Path.Join(folder.FullPath, childName);
                PartialFileNaming.ParsedName? parsed = PartialFileNaming.Parse(childName);

                // A name that parses as a partial is recorded and never descended into, even when
                // it is a directory. Other directories are walked unless they carry a system
                // folder name.
                if (parsed is null)
                {
                    if (child.Kind == EntryKind.Directory && !ExclusionEngine.IsSystemFolderName(childName))
                    {
                        pending.Enqueue((childFullPath, child.RelativePath));
                    }

                    continue;
                }

                // Classification needs the entry itself: its real size and whether anything has touched it lately.
                found.Add(MakeRecord(childFullPath, child.RelativePath, parsed, activeRunTag, now));
            }
        }

        return found;
    }

    private PartialFileRecord MakeRecord(
        string fullPath,
        RelativePath relativePath,
        PartialFileNaming.ParsedName parsed,
        string? activeRunTag,
        DateTimeOffset now)
    {
        FileSystemEntry? entry;
        try
        {
            entry = _fileSystem.Entry(fullPath, relativePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            entry = null;
        }

        // An unreadable entry gets size 0, the scan time and zero ids. Inaccessible is not
        // deletable, and the zero file id would block removal on its own.
        if (entry is null)
        {
            return new PartialFileRecord(
                relativePath,
                parsed.IntendedName,
                SizeBytes: 0,
                ModifiedAt: now,
                Classification: PartialFileClassification.Inaccessible,
                parsed.RunTag,
                DeviceId: 0,
                FileId: 0);
        }

        // Revalidation uses the same UTC conversion, so an untouched file compares exactly equal.
        DateTimeOffset modifiedAt = new(entry.ModificationTime.ToDateTimeUtc(), TimeSpan.Zero);

        // Classification, most decisive first: a live run's artifacts are never offered, a name that is not a file is
        // never trusted, and a file touched within the threshold might still be someone's in-progress copy.
        PartialFileClassification classification;
        // Checked before the run tag, so even a live run's non-file entry becomes
        // InvalidOrAmbiguous.
        if (entry.Kind != EntryKind.RegularFile)
        {
            classification = PartialFileClassification.InvalidOrAmbiguous;
        }
        else if (activeRunTag is not null
            && string.Equals(parsed.RunTag, activeRunTag, StringComparison.OrdinalIgnoreCase))
        {
            classification = PartialFileClassification.Active;
        }
        else if (now - modifiedAt < RecentThreshold)
        {
            classification = PartialFileClassification.RecentOrphan;
        }
        else
        {
            classification = PartialFileClassification.OldOrphan;
        }

        return new PartialFileRecord(
            relativePath,
            parsed.IntendedName,
            entry.Size,
            modifiedAt,
            classification,
            parsed.RunTag,
            entry.DeviceId,
            entry.FileId);
    }

    /// <summary>Removes the given stale copy artifacts. Nothing passed in is assumed still deleteable; each is revalidated first.</summary>
    /// <param name="records">The artifacts to remove, as discovered.</param>
    /// <param name="destinationRoot">The destination root the artifacts live under. Every removal is confined to it.</param>
    /// <param name="activeRunTag">
    /// The copy run that is in flight now. Its artifacts are never deleted, even if they still show up in
    /// <paramref name="records"/>: an empty active copy file looks exactly like a stale one.
    /// </param>
    public PartialCleanupReport RemovePartials(
        IReadOnlyList<PartialFileRecord> records,
        string destinationRoot,
        string? activeRunTag,
        CancellationToken cancellationToken = default)
    {
        PartialCleanupReport report = new();

        string? canonicalRoot;
        try
        {
            canonicalRoot = _fileSystem.CanonicalPath(destinationRoot);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Falls back to the root string as given; the containment check compares canonical
            // parents against whichever value is kept here.
            canonicalRoot = destinationRoot;
        }

        foreach (PartialFileRecord record in records)
        {
            // Checked between items only: a removal under way finishes, and items after the break
            // get no entry at all.
            if (cancellationToken.IsCancellationRequested)
            {
                // Stepping forward and "removing nothing" is not interruption being respected.
                report.WasCancelled = true;
                break;
            }

            string? refusal = Refusal(record, destinationRoot, canonicalRoot, activeRunTag);
            if (refusal is not null)
            {
                report.Add(new PartialCleanupReport.Entry(record.RelativePath, record.SizeBytes, Removed: false, refusal));
                continue;
            }

            // Built from the root as given, the same path the checks in Refusal inspected.
            string fullPath = record.RelativePath.ToFullPath(destinationRoot);
            try
            {
                _fileSystem.RemoveItem(fullPath);

                // A removal that raises nothing but leaves the item behind is reported as kept,
                // not removed.
                if (_fileSystem.Exists(fullPath))
                {
                    report.Add(new PartialCleanupReport.Entry(
                        record.RelativePath, record.SizeBytes, Removed: false, Strings.Recovery_ReasonStillPresent));
                }
                else
                {
                    report.Add(new PartialCleanupReport.Entry(
                        record.RelativePath,
                        record.SizeBytes,
                        Removed: true,
                        string.Format(Strings.Recovery_ReasonRemoved, PartialFileClassificationText.DisplayName(record.Classification))));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                report.Add(new PartialCleanupReport.Entry(
                    record.RelativePath,
                    record.SizeBytes,
                    Removed: false,
                    string.Format(Strings.Recovery_ReasonRemovalFailed, SystemDetail(error))));
            }
        }

        return report;
    }

    /// <summary>
    /// Why <paramref name="record"/> must not be deleted, as shown to the user, or null when it may be.
    /// </summary>
    private string? Refusal(PartialFileRecord record, string destinationRoot, string? canonicalRoot, string? activeRunTag)
    {
        // The discovery-time classification is the first filter, not the only one: everything below re-observes,
        // because anything can have changed between discovery and deletion.
        if (!PartialFileClassificationText.IsDeletable(record.Classification))
        {
            return string.Format(
                Strings.Recovery_ReasonNotEligible, PartialFileClassificationText.DisplayName(record.Classification));
        }

        // Hard gate: a run claimed as live is never cleaned out from under it.
        if (activeRunTag is not null && string.Equals(record.RunTag, activeRunTag, StringComparison.OrdinalIgnoreCase))
        {
            return Strings.Recovery_ReasonActive;
        }

        // The root has no name to test, and a record whose last component no longer parses as a
        // partial is refused.
        if (record.RelativePath.IsRoot || !PartialFileNaming.IsPartialName(record.RelativePath.LastComponent))
        {
            return Strings.Recovery_ReasonNameChanged;
        }

        // Re-derive the location and canonicalize the PARENT rather than the item itself. Canonicalize follows the
        // final component, so when the item is still there it would resolve straight through to whatever it links to
        // or is mounted at - and that is precisely the situation that must be caught before checking containment.
        string fullPath = record.RelativePath.ToFullPath(destinationRoot);
        // Null only for a root path, in which case the root itself is canonicalized.
        string parentPath = Path.GetDirectoryName(fullPath) ?? destinationRoot;
        string parentCanonical;
        try
        {
            parentCanonical = _fileSystem.CanonicalPath(parentPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Strings.Recovery_ReasonParentUnresolved;
        }

        // Both sides are canonical, so a parent reached through a link leading outside the root is
        // refused.
        if (!PathRules.IsSameOrInside(parentCanonical, canonicalRoot!))
        {
            return Strings.Recovery_ReasonOutside;
        }

        FileSystemEntry? current;
        try
        {
            current = _fileSystem.Entry(fullPath, record.RelativePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Strings.Recovery_ReasonUnreadable;
        }

        if (current is null)
        {
            // The item has gone since discovery, so there is nothing to remove and it is reported
            // as kept.
            return Strings.Recovery_ReasonGone;
        }

        // A real file, not a link - the item itself, not what it points at - and not a mountpoint: recursive
        // removal descends, so a mountpoint underneath would have what it carries removed.
        if (current.Kind != EntryKind.RegularFile)
        {
            return string.Format(Strings.Recovery_ReasonKind, EntryKindText.InlineName(current.Kind));
        }

        // Zero means the id is unknown; Inaccessible records are built with zero, and two unknowns
        // must never pass as a match.
        if (record.FileId == 0 || current.FileId == 0)
        {
            return Strings.Recovery_ReasonUnidentified;
        }

        // The same file must still be there: comparing device AND file id is the whole point here, since an item
        // swapped in at the same path must never be removed as if it were the one that was listed.
        if (current.DeviceId != record.DeviceId || current.FileId != record.FileId)
        {
            return Strings.Recovery_ReasonReplaced;
        }

        // Same identity is not the whole test: a file still being appended to keeps its identity while its bytes - and
        // its age - change. Removing it then deletes someone's in-progress copy even though every identity check
        // passes, so the size and the age must be what they were when it was listed too. Either one differing means
        // there is a run writing into it now, or something else wrote into it after the listing: either way, stop.
        if (current.Size != record.SizeBytes
            || new DateTimeOffset(current.ModificationTime.ToDateTimeUtc(), TimeSpan.Zero) != record.ModifiedAt)
        {
            // Shares its reason text with the identity check, so the log does not tell the two
            // cases apart.
            return Strings.Recovery_ReasonReplaced;
        }

        // An injected system error refuses the item before anything is removed, and the log reads
        // as a removal failure carrying that error's message.
        if (_faults.EffectFor(FaultStage.DuringPartialCleanup, fullPath) is FaultEffect.SystemError fault)
        {
            return string.Format(Strings.Recovery_ReasonRemovalFailed, SyncError.SystemMessage(fault.Code).Trim());
        }

        return null;
    }

    private static string SystemDetail(Exception error)
    {
        // A zero code means no system error number was found in the exception, so the exception's
        // own message is shown.
        int code = FileSystemError.ErrnoOf(error);
        return (code != 0 ? SyncError.SystemMessage(code) : error.Message).Trim();
    }
}
