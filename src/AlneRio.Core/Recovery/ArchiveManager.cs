using System.Globalization;
using System.Text.Json;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Resources;
using static AlneRio.Core.FileSystem.FileSystemError;

namespace AlneRio.Core.Recovery;

/// <summary>
/// Lists and manages run folders kept at the destination root for crash
/// recovery and history.
///
/// A run folder is named for the run's local start time. Deleting is confined
/// to run folders inside a session folder of an archive folder and refuses
/// anything that is not <em>exactly</em> a run folder on the destination's own
/// volume, so no request can name the archive folder itself or anything
/// outside it. Per-item failures are collected rather than aborting the batch.
/// </summary>
public sealed class ArchiveManager
{
    private IFileSystem _fileSystem;
    private readonly FaultController _faults;

    public ArchiveManager(IFileSystem fileSystem, FaultController? faults = null)
    {
        _fileSystem = fileSystem;
        _faults = faults ?? FaultController.Disabled;
    }

    /// <summary>
    /// Second resolution with no UTC offset: the name is local wall-clock time, and two runs
    /// started in the same second in one session would get the same name.
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-dd-HHmmss";

    /// <summary>
    /// The folder a running sync keeps its run records in. The legacy names
    /// are still read and deleted so older sessions can be cleaned away.
    /// </summary>
    public static IReadOnlyList<string> ArchiveDirectoryNames { get; } =
    [
        ".AlneRio-Archive",
        .. ExclusionEngine.LegacyArchiveDirectoryNames,
    ];

    /// <summary>The folder name a new run gets for the given local start time.</summary>
    public static string RunFolderName(DateTimeOffset time)
        => time.ToLocalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>The run folder's start time, or <c>null</c> for any other name.</summary>
    /// <remarks><c>DateTimeStyles.AssumeLocal</c>, not <c>AssumeUniversal</c> — a
    /// name is written from local wall-clock time and would otherwise be read
    /// off by the local UTC offset.</remarks>
    public static DateTimeOffset? ParseRunFolderName(string name)
        => DateTime.TryParseExact(
            name, TimestampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var value)
            ? new DateTimeOffset(value)
            : null;

    /// <summary>
    /// Whether a path is a run record of ours inside an archive folder and
    /// nothing else — <c>.AlneRio-Archive/{session id}/2026-07-14-120000</c>.
    /// </summary>
    public static bool IsSingleRunPath(RelativePath path)
        => SingleRunArchiveName(path) is not null;

    /// <summary>
    /// The archive folder name when <paramref name="path"/> is exactly one run
    /// folder inside a session folder of it — the whole of that rule, shared with
    /// <see cref="DeleteRuns"/> so the refusal to clean up and the refusal to
    /// remove agree on what a run folder is.
    /// </summary>
    private static string? SingleRunArchiveName(RelativePath path)
    {
        // Exactly three components: an archive name (any case), a session GUID in the hyphenated
        // "D" form, and a parsable run name. Deeper or shallower paths never qualify.
        var c = path.Components;
        if (c.Length != 3 ||
            ArchiveDirectoryNames.FirstOrDefault(name => string.Equals(name, c[0], StringComparison.OrdinalIgnoreCase)) is null ||
            !Guid.TryParseExact(c[1], "D", out _) ||
            ParseRunFolderName(c[2]) is null)
            return null;
        // Returns the spelling used in the path, not the one in ArchiveDirectoryNames.
        return c[0];
    }

    /// <summary>
    /// Lists every run under every archive name with its size. Volume lookup failure yields zero
    /// available and zero capacity. Cancelling stops the walk and returns what was found, without
    /// setting the incomplete flag.
    /// </summary>
    public ArchiveOverview Overview(string destinationRoot, Func<bool>? shouldCancel = null)
    {
        var cancel = shouldCancel ?? (() => false);
        VolumeInfo? volume;
        try { volume = _fileSystem.VolumeInfo(_fileSystem.CanonicalPath(destinationRoot)); }
        catch (Exception error) when (IsFileSystemFailure(error)) { volume = null; }

        var runs = new List<ArchiveRun>();
        var incomplete = false;

        foreach (var archiveDirectoryName in ArchiveDirectoryNames)
        {
            if (cancel()) break;
            var archive = Path.Join(destinationRoot, archiveDirectoryName);
            if (!_fileSystem.IsRealDirectory(archive)) continue;

            if (!TryChildren(archive, out var sessionChildren)) { incomplete = true; continue; }
            // Ordinal sorting makes the listing independent of directory enumeration order.
            foreach (var session in sessionChildren.OrderBy(entry => entry.RelativePath.LastComponent, StringComparer.Ordinal))
            {
                if (cancel()) break;
                if (session.Kind != EntryKind.Directory) continue;
                var sessionName = session.RelativePath.LastComponent;
                // Sessions whose names are not GUIDs are still listed with a null ID, but
                // DeleteRuns refuses their runs.
                var sessionID = Guid.TryParseExact(sessionName, "D", out var parsedID) ? parsedID : (Guid?)null;
                var sessionPath = Path.Join(archive, sessionName);
                if (!TryChildren(sessionPath, out var children)) { incomplete = true; continue; }
                foreach (var run in children.OrderBy(entry => entry.RelativePath.LastComponent, StringComparer.Ordinal))
                {
                    if (cancel()) break;
                    // Runs with unparsable names are listed with a null timestamp. They sort last
                    // and cannot be deleted.
                    if (run.Kind != EntryKind.Directory) continue;
                    var runName = run.RelativePath.LastComponent;
                    var runPath = Path.Join(sessionPath, runName);
                    var relative = RelativePath.FromComponents([archiveDirectoryName, sessionName, runName]);
                    if (relative is not { } relativePath) continue;
                    var measurement = Measure(runPath, cancel);
                    if (measurement.HadErrors) incomplete = true;
                    runs.Add(new ArchiveRun(
                        relativePath,
                        sessionID,
                        ParseRunFolderName(runName),
                        measurement.Files,
                        measurement.Bytes,
                        measurement.Inaccessible));
                }
            }
        }

        // Newest first; untimed runs last; ties broken by path.
        var ordered = runs
            .OrderByDescending(run => run.Timestamp ?? DateTimeOffset.MinValue)
            .ThenBy(run => run.RelativePath.Value, StringComparer.Ordinal)
            .ToList();
        var available = volume?.AvailableBytes ?? 0L;
        var capacity = volume?.Identity.TotalCapacity;
        return new ArchiveOverview(ordered, available, capacity ?? 0, incomplete);
    }

    private readonly record struct Measurement(int Files, long Bytes, int Inaccessible, bool HadErrors);

    /// <summary>
    /// Iterative walk that never follows links. Only Directory entries are descended, and every
    /// non-directory counts as a file but adds bytes only when it is regular. Each unreadable
    /// folder, the run folder included, adds one to Inaccessible.
    /// </summary>
    private Measurement Measure(string runPath, Func<bool> cancel)
    {
        var files = 0;
        var inaccessible = 0;
        var bytes = 0L;
        var incomplete = false;
        var stack = new Stack<string>();
        stack.Push(runPath);
        while (stack.TryPop(out var directory) && !cancel())
        {
            if (!TryChildren(directory, out var children))
            {
                incomplete = true;
                inaccessible++;
                continue;
            }
            foreach (var child in children)
                switch (child.Kind)
                {
                    case EntryKind.Directory:
                        stack.Push(Path.Join(directory, child.RelativePath.LastComponent));
                        break;
                    case EntryKind.RegularFile:
                        files++;
                        bytes += child.Size;
                        break;
                    default:
                        files++;
                        break;
                }
        }
        return new Measurement(files, bytes, inaccessible, incomplete);
    }

    /// <summary>
    /// Lists files and unreadable folders, stopping at limit items. Readable folders themselves are
    /// not listed, so an empty subfolder never appears. Because of the stack, the order is per
    /// folder, not global.
    /// </summary>
    public IReadOnlyList<ArchiveItem> Contents(ArchiveRun run, string destinationRoot, int limit = 5_000)
    {
        var root = run.RelativePath.ToFullPath(destinationRoot);
        if (!_fileSystem.IsRealDirectory(root)) return [];
        var items = new List<ArchiveItem>();
        var stack = new Stack<(string Path, RelativePath Relative)>();
        stack.Push((root, RelativePath.Root));
        while (items.Count < limit && stack.TryPop(out var item))
        {
            if (!TryChildren(item.Path, out var children))
            {
                // A folder that cannot be read is still listed, marked unreadable.
                if (!item.Relative.IsRoot)
                    items.Add(new ArchiveItem(item.Relative, 0, EntryKind.Directory, false));
                continue;
            }
            foreach (var child in children.OrderBy(entry => entry.RelativePath.LastComponent, StringComparer.Ordinal))
            {
                if (items.Count >= limit) break;
                var name = child.RelativePath.LastComponent;
                if (item.Relative.Appending(name) is not { } relative) continue;
                if (child.Kind == EntryKind.Directory)
                    stack.Push((Path.Join(item.Path, name), relative));
                else
                    items.Add(new ArchiveItem(relative, child.Size, child.Kind, true));
            }
        }
        return items;
    }

    public ArchiveDeletionReport DeleteRuns(
        IReadOnlyList<ArchiveRun> runs,
        string destinationRoot,
        VolumeIdentity? expectedVolume,
        Func<bool>? shouldCancel = null)
    {
        var cancel = shouldCancel ?? (() => false);
        var report = new ArchiveDeletionReport();
        // Without a recorded volume there is nothing to compare against, so the whole batch is
        // refused.
        if (expectedVolume is null)
        {
            report.Refuse(Strings.Archive_RefusedNoRecordedDrive);
            return report;
        }

        string canonicalDestination;
        VolumeInfo destinationVolume;
        try
        {
            canonicalDestination = _fileSystem.CanonicalPath(destinationRoot);
            destinationVolume = _fileSystem.VolumeInfo(canonicalDestination);
        }
        catch (Exception error) when (IsFileSystemFailure(error))
        {
            report.Fail(Strings.Archive_FailedVolumeUnidentified);
            return report;
        }

        // Same drive, not "present" — the point is to not touch the folder on
        // whichever card now answers to the drive's name.
        switch (expectedVolume.Compare(destinationVolume.Identity))
        {
            case VolumeIdentity.MatchResult.Mismatch mismatch:
                report.Fail(string.Format(Strings.Archive_FailedMismatch, mismatch.Reason));
                return report;
            case VolumeIdentity.MatchResult.Unverifiable unverifiable:
                report.Refuse(string.Format(Strings.Archive_RefusedUnverifiable, unverifiable.Reason));
                return report;
        }

        // Several runs share one archive folder, so each archive root is opened
        // and checked once per name.
        var roots = new Dictionary<string, ArchiveRoot?>(StringComparer.OrdinalIgnoreCase);

        foreach (var run in runs)
        {
            if (cancel())
            {
                report.WasCancelled = true;
                break;
            }
            // Re-checked here rather than inherited from the one who listed them: a
            // request records only a relative path, and deleting is what this method
            // exists to make safe about exactly that path. A run folder is exactly
            // archive folder, session folder, run folder — nothing shallower is ours.
            var components = run.RelativePath.Components;
            // The name comes from ArchiveDirectoryNames, so the cache and the root path use one
            // spelling however the request capitalised it.
            var archiveName = components.Length > 0
                ? ArchiveDirectoryNames.FirstOrDefault(name => string.Equals(name, components[0], StringComparison.OrdinalIgnoreCase))
                : null;
            if (archiveName is not null)
            {
                if (!roots.TryGetValue(archiveName, out var opened))
                {
                    opened = OpenArchiveRoot(archiveName, canonicalDestination, destinationVolume, report);
                    roots[archiveName] = opened;
                }
                // Runs under a root that failed to open are skipped; the failure was already
                // reported when opening.
                if (opened is null) continue;
            }
            if (archiveName is null || SingleRunArchiveName(run.RelativePath) is null)
            {
                report.Refuse(string.Format(Strings.Archive_RefusedNotSingleRun, run.RelativePath.Value));
                continue;
            }
            // Non-null: a null cached root would have hit the continue above.
            var archiveRoot = roots[archiveName]!;
            var start = run.RelativePath.ToFullPath(canonicalDestination);
            string canonicalStart;
            try { canonicalStart = _fileSystem.CanonicalPath(start); }
            catch (Exception error) when (IsFileSystemFailure(error))
            {
                report.Refuse(string.Format(Strings.Archive_RefusedUnresolved, run.RelativePath.Value));
                continue;
            }
            // Checked on the resolved path, so a session or run folder that is a link leading out
            // of the archive root is refused.
            if (!PathRules.IsInside(canonicalStart, archiveRoot.CanonicalPath))
            {
                report.Refuse(string.Format(Strings.Archive_RefusedResolvesOutside, run.RelativePath.Value));
                continue;
            }
            if (!_fileSystem.IsRealDirectory(start))
            {
                report.Refuse(string.Format(Strings.Archive_RefusedNotRealFolder, run.RelativePath.Value));
                continue;
            }
            RemoveTree(start, archiveRoot, report, cancel);
            // Cancellation inside RemoveTree ends the whole batch, not just this run.
            if (report.WasCancelled) break;
        }
        return report;
    }

    /// <summary>
    /// Opens one archive folder for deletion. It must be a real folder, resolve inside the
    /// destination, and report a device ID and volume key. The key must equal the destination's.
    /// Any failure yields null.
    /// </summary>
    private ArchiveRoot? OpenArchiveRoot(
        string archiveName,
        string canonicalDestination,
        VolumeInfo destinationVolume,
        ArchiveDeletionReport report)
    {
        var candidate = Path.Join(canonicalDestination, archiveName);
        if (!_fileSystem.IsRealDirectory(candidate))
        {
            report.Refuse(string.Format(Strings.Archive_RefusedRootNotReal, archiveName));
            return null;
        }
        string canonicalRoot;
        try { canonicalRoot = _fileSystem.CanonicalPath(candidate); }
        catch (Exception error) when (IsFileSystemFailure(error))
        {
            report.Fail(Strings.Archive_FailedRootUnresolved);
            return null;
        }
        if (!PathRules.IsInside(canonicalRoot, canonicalDestination))
        {
            report.Fail(Strings.Archive_FailedRootOutside);
            return null;
        }
        ulong deviceId; string volumeKey;
        try
        {
            deviceId = _fileSystem.Entry(canonicalRoot, RelativePath.Root)?.DeviceId ?? 0;
            volumeKey = _fileSystem.VolumeInfo(canonicalRoot).VolumeKey;
        }
        catch (Exception error) when (IsFileSystemFailure(error)) { deviceId = 0; volumeKey = ""; }
        // A zero device ID or empty volume key means the root could not be identified, which is a
        // failure rather than a refusal.
        if (deviceId == 0 || volumeKey.Length == 0)
        {
            report.Fail(Strings.Archive_FailedRootVolume);
            return null;
        }
        // The device ID catches a bind mount; the volume key catches a different
        // card someone mounted at the drive's name (`/Volumes/SSD 1`).
        if (!string.Equals(volumeKey, destinationVolume.VolumeKey, StringComparison.OrdinalIgnoreCase))
        {
            report.Refuse(string.Format(Strings.Archive_RefusedOtherDrive, archiveName));
            return null;
        }
        return new ArchiveRoot(canonicalRoot, deviceId);
    }

    /// <summary>
    /// The folder and everything in it on the same volume, post order — a
    /// directory goes only after what is in it, and unwinds empty as the
    /// children do.
    /// </summary>
    private void RemoveTree(string start, ArchiveRoot root, ArchiveDeletionReport report, Func<bool> cancel)
    {
        var post = new List<string>();
        var stack = new Stack<string>();
        stack.Push(start);
        while (stack.TryPop(out var directory))
        {
            if (cancel()) { report.WasCancelled = true; return; }
            var name = Path.GetFileName(directory);
            // Every folder is resolved again before it is read, so a folder replaced by a link
            // after listing is refused.
            if (!ResolvesInside(directory, root)) { report.Refuse(string.Format(Strings.Archive_RefusedOutside, name)); continue; }
            FileSystemEntry? parent;
            try { parent = _fileSystem.Entry(directory, RelativePath.Root); }
            catch (Exception error) when (IsFileSystemFailure(error)) { report.Fail(string.Format(Strings.Archive_FailedUnreadable, name)); continue; }
            if (parent is null) continue;               // already gone
            if (parent.Kind != EntryKind.Directory) { report.Refuse(string.Format(Strings.Archive_RefusedChanged, name)); continue; }
            if (parent.DeviceId != root.DeviceId)
            {
                // A device ID of zero is an unknown device, never a different volume.
                report.Refuse(string.Format(
                    parent.DeviceId == 0
                        ? Strings.Archive_RefusedDriveUnknown
                        : Strings.Archive_RefusedOtherDrive,
                    name));
                continue;
            }
            IReadOnlyList<FileSystemEntry> children;
            if (!TryChildren(directory, out children))
            {
                report.Fail(string.Format(Strings.Archive_FailedUnreadable, name));
                continue;
            }
            // Only folders that passed every check are recorded. A refused folder keeps its
            // contents and is never removed.
            post.Add(directory);
            foreach (var child in children)
            {
                if (cancel()) { report.WasCancelled = true; return; }
                var childName = child.RelativePath.LastComponent;
                var childPath = Path.Join(directory, childName);
                FileSystemEntry? current;
                try { current = _fileSystem.Entry(childPath, RelativePath.Root); }
                catch (Exception error) when (IsFileSystemFailure(error)) { report.Fail(string.Format(Strings.Archive_FailedUnreadable, childName)); continue; }
                if (current is null) continue;          // already gone
                // For links, unsupported items and dataless files, the containing folder is
                // resolved instead of the item. What is removed is the item itself, wherever it
                // points.
                var target = current.Kind is EntryKind.SymbolicLink or EntryKind.Unsupported || current.IsDataless ? directory : childPath;
                if (!ResolvesInside(target, root)) { report.Refuse(string.Format(Strings.Archive_RefusedResolvesOutside, childName)); continue; }
                // _faults is Disabled unless a controller was passed in.
                if (_faults.EffectFor(FaultStage.DuringArchiveDeletion, childPath) is FaultEffect.SystemError fault)
                {
                    // An injected failure is reported like a real one.
                    report.Fail(string.Format(Strings.Archive_FailedItem, childName, FileSystemError.SystemMessage(fault.Code)));
                    continue;
                }
                switch (current.Kind)
                {
                    case EntryKind.Directory:
                        // A device ID of zero is an unknown device, never a
                        // different volume.
                        if (current.DeviceId != root.DeviceId)
                        {
                            report.Refuse(string.Format(
                                current.DeviceId == 0
                                    ? Strings.Archive_RefusedDriveUnknown
                                    : Strings.Archive_RefusedOtherDrive,
                                childName));
                            break;
                        }
                        stack.Push(childPath);
                        break;
                    // Other unsupported kinds fall to the default branch and are removed.
                    case EntryKind.Unsupported when current.UnsupportedReason == UnsupportedReason.MountPoint:
                        // A mount point inside the run leads onto another drive.
                        report.Refuse(string.Format(Strings.Archive_RefusedOtherDrive, childName));
                        break;
                    case EntryKind.RegularFile:
                        // Only regular files add to BytesReclaimed; links and other items count as
                        // zero bytes.
                        Remove(childPath, childName, report, current.Size);
                        break;
                    default:
                        Remove(childPath, childName, report, 0);
                        break;
                }
            }
        }
        // Post order: a directory only once what was in it has been removed.
        for (var i = post.Count - 1; i >= 0; i--)
        {
            if (cancel()) { report.WasCancelled = true; return; }
            var directory = post[i];
            var name = Path.GetFileName(directory);
            FileSystemEntry? current;
            try { current = _fileSystem.Entry(directory, RelativePath.Root); }
            catch (Exception error) when (IsFileSystemFailure(error)) { report.Fail(string.Format(Strings.Archive_FailedUnreadable, name)); continue; }
            if (current is null) continue;
            // Kind, device and containment are checked again, since the tree may have changed
            // since phase one.
            if (current.Kind != EntryKind.Directory || current.DeviceId != root.DeviceId || !ResolvesInside(directory, root))
            { report.Refuse(string.Format(Strings.Archive_RefusedChanged, name)); continue; }
            try { _fileSystem.RemoveItem(directory); report.DirectoriesRemoved++; }
            catch (Exception error) when (IsFileSystemFailure(error))
            { report.Fail(string.Format(Strings.Archive_FailedItem, name, Explain(error))); }
        }
    }

    /// <summary>
    /// Counters move only when RemoveItem succeeds.
    /// </summary>
    private void Remove(string path, string name, ArchiveDeletionReport report, long bytes)
    {
        try { _fileSystem.RemoveItem(path); report.FilesRemoved++; report.BytesReclaimed += bytes; }
        catch (Exception error) when (IsFileSystemFailure(error))
        { report.Fail(string.Format(Strings.Archive_FailedItem, name, Explain(error))); }
    }

    /// <summary>
    /// Any filesystem failure while resolving counts as outside, so the caller refuses.
    /// </summary>
    private bool ResolvesInside(string path, ArchiveRoot root)
    {
        try { return PathRules.IsInside(_fileSystem.CanonicalPath(path), root.CanonicalPath); }
        catch (Exception error) when (IsFileSystemFailure(error)) { return false; }
    }

    private sealed record ArchiveRoot(string CanonicalPath, ulong DeviceId);

    /// <summary>
    /// On failure the out list is empty, never null.
    /// </summary>
    private bool TryChildren(string path, out IReadOnlyList<FileSystemEntry> children)
    {
        try { children = _fileSystem.Children(path, RelativePath.Root); return true; }
        catch (Exception error) when (IsFileSystemFailure(error))
        {
            children = Array.Empty<FileSystemEntry>();
            return false;
        }
    }

    /// <summary>
    /// An errno of zero falls back to the exception's own message.
    /// </summary>
    private static string Explain(Exception error)
    {
        var code = ErrnoOf(error);
        return code == 0 ? error.Message : SystemMessage(code);
    }

    /// <summary>
    /// ArgumentException and NotSupportedException are included, so malformed paths are reported
    /// per item. Any other exception propagates.
    /// </summary>
    private static bool IsFileSystemFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;
}
