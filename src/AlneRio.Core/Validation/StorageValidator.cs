/*
 * Checks a source and destination location and then measures how files are copied between them.
 * Prepare estimates the space needed and collects warnings for a confirmation prompt. Run creates
 * two scratch folders and builds a source fixture for each workload. It copies that fixture once
 * per durability mode into a separate destination folder, using a temporary file, an atomic
 * replace, optional flushes and optional checksums, and records one measurement per mode.
 * GeneratedItems logs every created path in creation order. RemoveSince(mark) deletes back to a
 * mark, so each mode's copies, then each workload's fixture, and finally the scratch folders are
 * removed in nested order.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Metrics;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Validation;

/// <summary>Measures local-filesystem behavior and reports it.</summary>
public sealed class StorageValidator
{
    /// <summary>
    /// Added once on top of twice the data size in Prepare. For example, 1 GiB of data needs 2 GiB
    /// + 256 MiB free on the destination.
    /// </summary>
    public const long HeadroomBytes = 256L * 1_024 * 1_024;
    /// <summary>
    /// Scale multiplies a nominal file count by sqrt(totalBytes / ReferenceBytes), capped at the
    /// nominal count. At 128 MiB or more the full count is used; at 32 MiB, sqrt(0.25) = 0.5 turns
    /// 5000 small files into 2500.
    /// </summary>
    const long ReferenceBytes = 128L * 1_024 * 1_024;
    /// <summary>
    /// The sparse workload uses this fixed logical size whatever data size is configured.
    /// </summary>
    internal const long SparseFileBytes = 16L * 1_024 * 1_024;
    internal const int SparseDataBytes = 64 * 1_024;
    readonly IFileSystem _fileSystem;
    readonly IMonotonicClock _clock;
    readonly IFileFlusher _flusher;

    public StorageValidator(IFileSystem? fileSystem = null, IFileFlusher? flusher = null, IMonotonicClock? clock = null)
    {
        _fileSystem = fileSystem ?? RealFileSystem.Shared;
        _clock = clock ?? SystemMonotonicClock.Shared;
        _flusher = flusher ?? new PosixFileFlusher(clock);
    }

    public Preflight Prepare(ValidationConfiguration configuration)
    {
        var source = ValidationEnvironment.TryVolume(configuration.SourceRoot, _fileSystem);
        var destination = ValidationEnvironment.TryVolume(configuration.DestinationRoot, _fileSystem);
        // An unreadable destination volume counts as 0 bytes free, so the space warning is always
        // added in that case.
        var free = destination?.AvailableBytes ?? 0L;
        var required = configuration.DataSizeBytes * 2L + HeadroomBytes;
        var warnings = new List<string>();
        if (free < required)
        {
            warnings.Add(string.Format(Strings.Validation_WarnSpace, ByteFormatter.Format(required)));
        }
        if (destination?.Identity.IsRemovable == true)
        {
            warnings.Add(Strings.Validation_WarnRemovable);
        }
        var sourceCloud = _fileSystem.CloudFolder(configuration.SourceRoot);
        if (sourceCloud is not null)
        {
            warnings.Add(string.Format(Strings.Validation_WarnCloudSource, sourceCloud.DisplayName));
        }
        var destinationCloud = _fileSystem.CloudFolder(configuration.DestinationRoot);
        if (destinationCloud is not null)
        {
            warnings.Add(string.Format(Strings.Validation_WarnCloudDestination, destinationCloud.DisplayName));
        }
        // Only checked when both volumes resolved. Keys are compared without regard to case, so
        // differently cased keys of one volume still match.
        if (source is not null && destination is not null &&
            string.Equals(source.VolumeKey, destination.VolumeKey, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(Strings.Validation_WarnSameDrive);
        }
        // Nothing is created here. The caller decides from the warnings and HasEnoughSpace whether
        // to call Run.
        return new Preflight(configuration.SourceScratchPath, configuration.DestinationScratchPath, configuration.DataSizeBytes,
            required, free, warnings);
    }

    public ValidationReport Run(ValidationConfiguration configuration, Action<string>? onProgress = null, CancellationToken cancellationToken = default)
    {
        onProgress ??= _ => { };
        var cancelled = false;
        // The OR makes cancellation sticky: once the token is seen, `cancelled` stays true for the
        // report even if the loops end normally. The same function is handed down as the cancel
        // callback.
        bool Cancelled() => cancelled |= cancellationToken.IsCancellationRequested;
        var startedAt = DateTimeOffset.Now;
        var sourceScratch = configuration.SourceScratchPath;
        var destinationScratch = configuration.DestinationScratchPath;
        var generated = new GeneratedItems(_fileSystem, sourceScratch, destinationScratch);
        try
        {
            // When both scratch paths are the same folder, it is created only once, because a
            // second CreateScratchFolder would throw EEXIST on the folder just made.
            CreateScratchFolder(sourceScratch, generated);
            if (!PathRules.IsSame(sourceScratch, destinationScratch))
            {
                CreateScratchFolder(destinationScratch, generated);
            }
        }
        catch
        {
            // Only scratch folders exist at this point, so rolling back to 0 removes just those
            // before the error reaches the caller.
            generated.RemoveSince(0);
            throw;
        }

        var state = new RunState();
        try
        {
            foreach (var workload in configuration.Workloads)
            {
                if (Cancelled())
                {
                    break;
                }
                onProgress(string.Format(Strings.Validation_Preparing, ValidationWorkloadText.DisplayName(workload)));
                // Mark taken before the fixture is built, so the finally below removes this
                // workload's source files and every destination item left after the mode loop.
                var preparedItems = generated.Count;
                try
                {
                    Fixture fixture;
                    try
                    {
                        // Cancellation inside BuildFixture throws OperationCanceledException,
                        // which IsFailure does not match. It skips this catch and stops the whole
                        // run at the outer handler.
                        fixture = BuildFixture(workload, sourceScratch, configuration.DataSizeBytes, generated, Cancelled);
                    }
                    catch (Exception error) when (IsFailure(error))
                    {
                        state.Warnings.Add(string.Format(Strings.Validation_FixtureFailed, ValidationWorkloadText.DisplayName(workload),
                            error.Message));
                        continue;   // one workload cannot be prepared; the rest of the run is worth having
                    }
                    foreach (var mode in configuration.DurabilityModes)
                    {
                        if (Cancelled())
                        {
                            break;
                        }
                        onProgress(string.Format(Strings.Validation_Measuring, ValidationWorkloadText.DisplayName(workload),
                            DurabilityText.DisplayName(mode)));
                        try
                        {
                            state.Measurements.Add(Measure(workload, mode, fixture, sourceScratch, destinationScratch,
                                configuration.VerifyChecksums, generated, state, Cancelled));
                        }
                        catch (Exception error) when (IsFailure(error))
                        {
                            // A mount that rejects O_DIRECT, drops extended attributes, or runs out of room while we
                            // measure it still gets the modes it accepts, and the report says what it could not do.
                            state.Warnings.Add(string.Format(Strings.Validation_ModeFailed, ValidationWorkloadText.DisplayName(workload),
                                DurabilityText.DisplayName(mode), error.Message));
                        }
                    }
                }
                finally
                {
                    generated.RemoveSince(preparedItems);   // this workload's files go when we move on, not only at exit
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when a cancel check inside BuildFixture, Measure, VerifyCopies or CopyFile
            // throws. The per-workload finally has already cleaned that workload's items.
            cancelled = true;
        }
        finally
        {
            onProgress(Strings.Validation_CleaningUp);
            // Index 0 onward includes the scratch folders themselves, so this removes them last,
            // after their contents.
            generated.RemoveSince(0);
        }
        // A scratch folder counts as left over if it still exists or if its root location can no
        // longer be found, because then removal cannot be confirmed. DistinctBy lists a shared
        // scratch folder once.
        var leftovers = new[] { (Scratch: sourceScratch, Location: configuration.SourceRoot),
            (Scratch: destinationScratch, Location: configuration.DestinationRoot) }
            .DistinctBy(folder => folder.Scratch, StringComparer.OrdinalIgnoreCase)
            .Where(folder => _fileSystem.Exists(folder.Scratch) || !_fileSystem.Exists(folder.Location))
            .Select(folder => folder.Scratch)
            .ToList();
        // The environment is read after cleanup, so it reflects the volumes as they are left.
        return new ValidationReport
        {
            StartedAt = startedAt,
            FinishedAt = DateTimeOffset.Now,
            Environment = ValidationEnvironment.Current(configuration.SourceRoot, configuration.DestinationRoot, _fileSystem),
            Measurements = state.Measurements,
            DataSizeBytes = configuration.DataSizeBytes,
            PartialFilesFound = state.PartialFilesFound,
            CleanupSucceeded = leftovers.Count == 0,
            LeftoverFolders = leftovers,
            WasCancelled = cancelled,
            Warnings = state.Warnings
        };
    }

    // The scratch folder is the wrapper that says these files are ours, and they are generated, so creating it is the one
    // step of the whole run with nothing of the user's behind it. A folder that already has this name is the user's.
    void CreateScratchFolder(string path, GeneratedItems items)
    {
        // Throwing before Add means a folder that already exists is never tracked, so no
        // RemoveSince call can delete it or anything in it.
        if (_fileSystem.Exists(path))
        {
            throw FileSystemError.Create(FileSystemError.EEXIST, "CreateDirectory", path);
        }
        _fileSystem.CreateDirectory(path);
        items.Add(path);
    }

    // The plan is decided once, from the workload and size alone, and never consults the file system.
    static List<FixtureFile> PlanFiles(ValidationWorkload workload, long totalBytes)
    {
        // A scaled workload has at least four files and never more than its nominal count.
        int Scale(int nominal) => (int)Math.Max(4d, Math.Min(nominal, nominal * Math.Sqrt(totalBytes / (double)ReferenceBytes)));

        // Traced examples: SeveralMediumFiles at 1 GiB plans 10 files of about 102.4 MiB each.
        // ManySmallFiles puts 100 files in each dir-N folder. DeepDirectoryTree nests file 10 at
        // level0/level1/level2, because 10 % 8 + 1 = 3 levels. At 1 MiB, SymbolicLinks computes 50
        // × 0.088 ≈ 4.4, which truncates to 4, the minimum.
        return workload switch
        {
            ValidationWorkload.OneLargeFile => [PlannedFile("large.bin", totalBytes)],
            ValidationWorkload.SeveralMediumFiles => [.. Enumerable.Range(0, 10).Select(index =>
                PlannedFile($"medium-{index}.bin", Math.Max(1, totalBytes / 10)))],
            // The count grows with the measured data, within bounds.
            ValidationWorkload.ManySmallFiles => [.. Enumerable.Range(0, Scale(5000))
                .Select(index => PlannedFile($"small/dir-{index / 100}/file-{index}.bin", 4_096))],
            ValidationWorkload.DeepDirectoryTree => [.. Enumerable.Range(0, Scale(200))
                .Select(index => PlannedFile(string.Join('/', Enumerable.Range(0, index % 8 + 1).Select(level => $"level{level}"))
                    + $"/file-{index}.bin", 2_048))],
            ValidationWorkload.UnicodeFilenames => [.. new[] { "café", "日本語", "Ελληνικά", "emoji-🎉", "naïve", "Ægir", "café-decomposed" }
                .Select((name, index) => PlannedFile($"{name}-{index}.bin", 8_192))],
            ValidationWorkload.ExtendedAttributes => [.. Enumerable.Range(0, Scale(500))
                .Select(index => PlannedFile($"xattrs-{index}.bin", 8_192))],
            ValidationWorkload.SymbolicLinks => [.. Enumerable.Range(0, Scale(50))
                .Select(index => PlannedFile($"linked-target-{index}.bin", 1_024))],
            ValidationWorkload.SparseFile => [PlannedFile("sparse.bin", SparseFileBytes)],
            ValidationWorkload.Verification => [.. Enumerable.Range(0, 20)
                .Select(index => PlannedFile($"verify-{index}.bin", Math.Max(1, totalBytes / 20)))],
            _ => [.. Enumerable.Range(0, Scale(300)).Select(index => PlannedFile($"flush-{index}.bin", 4_096))]
        };
    }

    /// <summary>
    /// Writes the plan under a folder named after the workload inside the source scratch folder.
    /// Every path is added to items before it is written, so a half-written file is still removed
    /// on failure. The notes it collects are carried into every mode's measurement.
    /// </summary>
    Fixture BuildFixture(ValidationWorkload workload, string sourceScratch, long totalBytes, GeneratedItems items, Func<bool> cancel)
    {
        var directory = workload.ToString();
        var sourceDirectory = Path.Join(sourceScratch, directory);
        items.CreateDirectory(sourceDirectory);
        // Tracks parents already created so that files sharing a folder, such as the 100 files of
        // one dir-N, create it only once.
        var existing = new HashSet<string>(StringComparer.Ordinal) { sourceDirectory };   // parents already on disk
        var files = PlanFiles(workload, totalBytes);
        var notes = new List<string>();
        var attributes = workload == ValidationWorkload.ExtendedAttributes;
        foreach (var file in files)
        {
            if (cancel())
            {
                throw new OperationCanceledException();
            }
            items.CreateParents(file.Path, sourceDirectory, existing);
            var path = file.Path.ToFullPath(sourceDirectory);
            items.Add(path);
            if (workload == ValidationWorkload.SparseFile)
            {
                // A gap is a POSIX file-system feature.  On a file system that cannot hold one, the file is still
                // SparseFileBytes of zeros, and the report says that the holes could not be made.
                if (!GeneratedTestData.WriteSparseFile(path, file.Bytes, SparseDataBytes))
                {
                    // The file was still written, so the workload continues; the note also makes
                    // SparseNote skip its allocation comparison.
                    notes.Add(Strings.Validation_SparseUnsupported);
                }
                continue;
            }
            GeneratedTestData.WriteFile(path, file.Bytes);
            if (attributes)
            {
                try
                {
                    for (var n = 0; n < 4; n++)
                    {
                        // Four user-namespace attributes per file. The first IOException switches
                        // attribute writing off for the rest of the fixture.
                        GeneratedTestData.WriteAttribute(path, $"user.alnerio.validation.{n}", $"alnerio-validation-{n}");
                    }
                }
                catch (IOException)
                {
                    attributes = false;   // do not repeat the same message for every remaining file
                    notes.Add(Strings.Validation_XattrsUnsupported);
                }
            }
        }
        var links = new List<RelativePath>();
        if (workload == ValidationWorkload.SymbolicLinks)
        {
            for (var n = 0; n < files.Count; n++)
            {
                // Link n points at files[n] by its bare name, a relative target. This works
                // because every linked-target file sits at the top of the fixture folder.
                var link = RelativePath.ParseOrThrow($"link-{n}");
                var path = link.ToFullPath(sourceDirectory);
                items.Add(path);
                try
                {
                    _fileSystem.CreateSymlink(path, files[n].Path.LastComponent);
                    links.Add(link);
                }
                catch (IOException error) when (FileSystemError.IsPrivilegeNotHeld(error))
                {
                    notes.Add(Strings.Validation_LinksNotPermitted);   // the files still measure; the links are dropped
                    // After the first privilege refusal no more links are attempted. Links made
                    // before it stay in the list and are still copied.
                    break;
                }
            }
        }
        return new Fixture(directory, files, links, notes);
    }

    ValidationMeasurement Measure(ValidationWorkload workload, DurabilityMode mode, Fixture fixture, string sourceScratch, string destinationScratch,
        bool verify, GeneratedItems items, RunState state, Func<bool> cancel)
    {
        var sourceDirectory = Path.Join(sourceScratch, fixture.DirectoryName);
        // Each mode gets its own destination folder, such as "SymbolicLinks-" followed by the mode
        // name, so modes never overwrite one another.
        var destinationDirectory = Path.Join(destinationScratch, $"{fixture.DirectoryName}-{mode}");
        // Everything this mode creates is after the mark, so the finally removes only this mode's
        // destination items and leaves the fixture for the next mode.
        var mark = items.Count;
        try
        {
            items.CreateDirectory(destinationDirectory);
            var existing = new HashSet<string>(StringComparer.Ordinal) { destinationDirectory };
            // A fresh wrapper per mode, so the latency distribution reported below covers only
            // this mode's flushes.
            var flusher = new LatencySamplingFlusher(_flusher, _clock);
            var flush = DurabilityText.RequestsFlush(mode);
            // One id for all temporary names in this mode, which ties every partial file back to a
            // single measurement pass.
            var writeId = Guid.NewGuid();
            var options = new CopyFileOptions { MetadataPolicy = workload == ValidationWorkload.ExtendedAttributes
                ? MetadataPolicy.Extended : MetadataPolicy.Basic,
                Unbuffered = DurabilityText.WritesThrough(mode) };
            long bytes = 0;
            var operations = 0;
            var verified = true;
            var unsupported = false;
            var xattrsLost = false;
            // Timing starts after the destination folder exists. It covers copying, inline
            // hashing, flushing and renaming, but not the VerifyCopies pass after it.
            var started = _clock.Now;
            foreach (var file in fixture.Files)
            {
                if (cancel())
                {
                    throw new OperationCanceledException();
                }
                var parent = items.CreateParents(file.Path, destinationDirectory, existing);
                var source = file.Path.ToFullPath(sourceDirectory);
                var finalPath = file.Path.ToFullPath(destinationDirectory);
                // The temporary file sits in the same folder as the final name, so
                // AtomicallyReplace renames within one folder.
                var temporary = Path.Join(parent, PartialFileNaming.MakeName(file.Path.LastComponent, writeId));
                // Both names are tracked before the copy. Newest-first removal then tries the
                // final name before the temporary, and a failed copy still leaves nothing
                // untracked.
                items.Add(temporary);
                items.Add(finalPath);
                long copied;
                try
                {
                    var outcome = _fileSystem.CopyFile(source, temporary, options, _ => { }, cancel);
                    copied = outcome.BytesWritten;
                    if (outcome.MetadataProblems.Contains("xattrs"))
                    {
                        xattrsLost = true;
                    }
                    // Compares the source with the temporary copy before it is flushed or renamed,
                    // and only for the Verification workload with checksums on.
                    if (workload == ValidationWorkload.Verification && verify && _fileSystem.Sha256(source, cancel) != _fileSystem.Sha256(temporary, cancel))
                    {
                        verified = false;
                    }
                    if (flush && flusher.FlushFile(temporary, mode, copied).Unsupported)
                    {
                        unsupported = true;
                    }
                    // The file flush comes before the rename, and the directory flush after it, so
                    // the folder is flushed only once the new name is in it.
                    _fileSystem.AtomicallyReplace(finalPath, temporary, true, DurabilityText.WritesThrough(mode));
                }
                catch
                {
                    // Only the temporary file is removed here; the exception then reaches Run,
                    // which records a mode warning when IsFailure matches.
                    TryRemove(temporary);
                    throw;
                }
                if (flush && flusher.FlushDirectory(parent, mode).Unsupported)
                {
                    unsupported = true;
                }
                bytes += copied;
                operations++;
            }
            foreach (var link in fixture.Links)
            {
                if (cancel())
                {
                    throw new OperationCanceledException();
                }
                var parent = items.CreateParents(link, destinationDirectory, existing);
                var linkPath = link.ToFullPath(sourceDirectory);
                // Links are read from the source fixture. An entry that is missing or not a
                // symbolic link is skipped without counting an operation.
                var entry = _fileSystem.Entry(linkPath, link);
                if (entry?.Kind != EntryKind.SymbolicLink)
                {
                    continue;
                }
                var finalPath = link.ToFullPath(destinationDirectory);
                items.Add(finalPath);
                _fileSystem.CreateSymlink(finalPath, entry.SymlinkTarget ?? _fileSystem.SymlinkTarget(linkPath), entry.IsDirectoryLink);
                if (flush && flusher.FlushDirectory(parent, mode).Unsupported)
                {
                    unsupported = true;
                }
                operations++;
            }
            var seconds = _clock.Now - started;
            // A second full pass compares every file's final copy with its source. It is skipped
            // once the inline check has already failed, and it applies to every workload when
            // checksums are on.
            if (verify && verified)
            {
                verified = VerifyCopies(fixture, sourceDirectory, destinationDirectory, cancel);
            }
            var notes = new List<string>(fixture.Notes);
            if (workload == ValidationWorkload.SparseFile)
            {
                var note = SparseNote(fixture, sourceDirectory, destinationDirectory);
                if (note is not null)
                {
                    notes.Add(note);
                }
            }
            if (xattrsLost)
            {
                notes.Add(Strings.Validation_XattrsLost);   // this mode aimed for them and the file system could not hold them
            }
            if (unsupported)
            {
                notes.Add(Strings.Validation_FlushUnsupported);
            }
            return new ValidationMeasurement(workload, mode, operations, bytes, seconds,
                verify ? verified : null, flusher.Distribution(), notes);
        }
        finally
        {
            // Partial files are counted before this mode's copies are removed, so the next mode starts from an empty destination.
            state.PartialFilesFound += CountPartialFiles(destinationDirectory);
            items.RemoveSince(mark);
        }
    }

    /// <summary>
    /// Returns false at the first final copy that is missing or whose SHA-256 differs from its
    /// source, so a later mismatch is never hashed.
    /// </summary>
    bool VerifyCopies(Fixture fixture, string sourceDirectory, string destinationDirectory, Func<bool> cancel)
    {
        foreach (var file in fixture.Files)
        {
            if (cancel())
            {
                throw new OperationCanceledException();
            }
            var destination = file.Path.ToFullPath(destinationDirectory);
            if (!_fileSystem.Exists(destination) ||
                _fileSystem.Sha256(file.Path.ToFullPath(sourceDirectory), cancel) != _fileSystem.Sha256(destination, cancel))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null when there is nothing meaningful to report. Otherwise it compares allocated
    /// sizes against half the logical size. For example, a 16 MiB file copied into under 8 MiB of
    /// allocation counts as holes kept, and anything larger counts as filled.
    /// </summary>
    static string? SparseNote(Fixture fixture, string sourceDirectory, string destinationDirectory)
    {
        if (fixture.Notes.Contains(Strings.Validation_SparseUnsupported))
        {
            return null;   // the file had no holes to keep, so there is nothing to say about whether they survived
        }
        // The sparse plan has exactly one file.
        var file = fixture.Files[0];
        if (GeneratedTestData.AllocatedSize(file.Path.ToFullPath(sourceDirectory)) is not { } written ||
            GeneratedTestData.AllocatedSize(file.Path.ToFullPath(destinationDirectory)) is not { } copied)
        {
            return null;   // allocation could not be read
        }
        return string.Format(copied < file.Bytes / 2 ? Strings.Validation_SparseKept : Strings.Validation_SparseFilled,
            ByteFormatter.Format(file.Bytes), ByteFormatter.Format(written), ByteFormatter.Format(copied));
    }

    /// <summary>
    /// Walks the tree with an explicit stack and counts files with partial names at any depth. A
    /// folder that cannot be listed, including a destination that was never created, adds nothing.
    /// </summary>
    int CountPartialFiles(string directory)
    {
        var partial = 0;
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.TryPop(out var current))
        {
            IReadOnlyList<FileSystemEntry> children;
            try
            {
                children = _fileSystem.Children(current, RelativePath.Root);
            }
            catch (Exception error) when (IsFailure(error))
            {
                continue;
            }
            foreach (var child in children)
            {
                var name = child.RelativePath.LastComponent;
                if (child.Kind == EntryKind.Directory)
                {
                    pending.Push(Path.Join(current, name));
                }
                else if (PartialFileNaming.IsPartialName(name))
                {
                    partial++;
                }
            }
        }
        return partial;
    }

    void TryRemove(string path)
    {
        try
        {
            _fileSystem.RemoveItem(path);
        }
        catch (Exception error) when (IsFailure(error))
        {
            // The copy just failed; failing again here would bury the error the caller needs to see.
        }
    }

    // One mode's failure is recorded and the rest of the run continues.  A cancelled operation must stop everything
    // instead, so only the expected failures are listed.
    static bool IsFailure(Exception error) => error is IOException or UnauthorizedAccessException
        or DurabilityException or SyncException or ArgumentException or NotSupportedException;

    static FixtureFile PlannedFile(string path, long bytes) => new(RelativePath.ParseOrThrow(path), bytes);

    public sealed record Preflight(string SourceScratchPath, string DestinationScratchPath, long PlannedBytes, long RequiredBytes,
        long DestinationFreeBytes, IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// Equal counts as enough, matching Prepare, which warns only when free space is strictly
        /// below the requirement.
        /// </summary>
        public bool HasEnoughSpace => DestinationFreeBytes >= RequiredBytes;

        public string ConfirmationText
        {
            get
            {
                var rows = new[]
                {
                    (Label: Strings.Validation_ConfirmSource, Value: SourceScratchPath),
                    (Label: Strings.Validation_ConfirmDestination, Value: DestinationScratchPath),
                    (Label: Strings.Validation_ConfirmPlanned, Value: ByteFormatter.Format(PlannedBytes)),
                    (Label: Strings.Validation_ConfirmFreeSpace, Value: ByteFormatter.Format(DestinationFreeBytes))
                };
                // Labels are padded to the longest one so the colons line up. Blank lines separate
                // the intro, the two paths, the two sizes and the closing promise.
                var width = rows.Max(row => row.Label.Length);
                string Row((string Label, string Value) row) => "  " + row.Label.PadRight(width) + " : " + row.Value;
                return string.Join("\n", Strings.Validation_ConfirmIntro, "", Row(rows[0]), Row(rows[1]), "",
                    Row(rows[2]), Row(rows[3]), "", Strings.Validation_ConfirmPromise);
            }
        }
    }

    /// <summary>
    /// One instance per run, shared by every workload and mode. Measure adds to the partial-file
    /// count even when it fails.
    /// </summary>
    sealed class RunState
    {
        public int PartialFilesFound { get; set; }
        public List<ValidationMeasurement> Measurements { get; } = [];
        public List<string> Warnings { get; } = [];
    }

    /// <summary>One planned file of a fixture.</summary>
    /// <param name="Path">Relative to the fixture folder, so the same plan applies to both scratch folders.</param>
    sealed record FixtureFile(RelativePath Path, long Bytes);

    /// <summary>
    /// Built once per workload and reused, unchanged, by every durability mode.
    /// </summary>
    sealed record Fixture(string DirectoryName, IReadOnlyList<FixtureFile> Files, IReadOnlyList<RelativePath> Links, IReadOnlyList<string> Notes);

    /// <summary>
    /// Tracks what this run created, in creation order, so it can be removed again. Only paths inside the two
    /// scratch folders are ever removed.
    /// </summary>
    sealed class GeneratedItems(IFileSystem fileSystem, string sourceScratch, string destinationScratch)
    {
        /// <summary>
        /// Creation order matters, because reverse order removes children before the folders that
        /// hold them.
        /// </summary>
        readonly List<string> _paths = [];
        public int Count => _paths.Count;
        public void Add(string path) => _paths.Add(path);
        /// <summary>
        /// Tracked before creation, so a folder whose creation throws is still removed if it was
        /// partly made.
        /// </summary>
        public void CreateDirectory(string path)
        {
            Add(path);
            fileSystem.CreateDirectory(path);
        }
        // Creates each ancestor of path under root that is not yet known to exist, and returns the parent folder.
        public string CreateParents(RelativePath path, string root, HashSet<string> existing)
        {
            foreach (var ancestor in path.Ancestors)
            {
                var full = ancestor.ToFullPath(root);
                if (existing.Add(full))
                {
                    CreateDirectory(full);
                }
            }
            // A single-component path has no parent, so the root itself is the parent folder.
            return path.Parent is { } parent ? parent.ToFullPath(root) : root;
        }
        /// <summary>
        /// Removes everything added since <paramref name="mark"/>, newest first. Removal continues after an individual
        /// failure, and what could not be removed stays listed. Returns whether everything was removed.
        /// </summary>
        public bool RemoveSince(int mark)
        {
            var retain = new List<string>();
            // Walks newest first. A path outside both scratch folders is dropped from the list
            // without being removed.
            for (var n = _paths.Count - 1; n >= mark; n--)
            {
                var path = _paths[n];
                if (PathRules.IsSameOrInside(path, sourceScratch) || PathRules.IsSameOrInside(path, destinationScratch))
                {
                    try
                    {
                        fileSystem.RemoveItem(path);
                    }
                    catch (Exception error) when (StorageValidator.IsFailure(error))
                    {
                        retain.Add(path);
                    }
                }
            }
            // Example: with [A, B, C, D] and mark 2, if D fails and C is removed, the list becomes
            // [A, B, D]. A later RemoveSince(0) then retries D before B and A.
            _paths.RemoveRange(mark, _paths.Count - mark);
            retain.Reverse();   // restore creation order before appending
            _paths.AddRange(retain);
            return retain.Count == 0;
        }
    }
}
