/*
 * Walks the scheduler's stages in order, re-reading both volumes before each one. A stage runs its
 * actions in parallel only when one of them moves data. Each action goes through Execute, which
 * turns every expected exception into a success, skip or failure record on a RunAccumulator that
 * all workers of the run share. A Stopping check, meaning cancellation or a fatal error, is
 * consulted before each stage and each action, and inside copies. After the stages, created
 * folders get their metadata and optional flush, the outcome is derived, and the result is
 * returned, with the log file path when the log was written.
 */
using System.Diagnostics;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Metrics;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Transfer;

/// <summary>
/// Carries out an analyzed plan: folders, copies and links through the <see cref="FileCopyEngine"/>,
/// archive moves into the plan's archive root, in the <see cref="TransferScheduler"/>'s order. Progress goes to the
/// <see cref="ProgressAggregator"/>, the tallies to a <see cref="RunAccumulator"/>, and the finished run to the run log.
/// One item's failure is recorded and the run goes on; a failure fatal to the run, or cancellation, stops it.
/// </summary>
public sealed class SyncExecutor(
    IFileSystem fileSystem,
    FileCopyEngine copier,
    TransferScheduler scheduler,
    FileComparator comparator,
    ProgressAggregator progress,
    IMonotonicClock clock,
    IRunLog? runLog,
    IFileFlusher flusher)
{
    /// <summary>
    /// Cancellation and fatal errors end in a returned result, not an exception. Only exceptions
    /// that Execute does not catch propagate out.
    /// </summary>
    public async Task<SyncRunResult> ExecuteAsync(
        SyncPlan plan,
        Guid runId,
        SyncProfile profile,
        VolumeIdentity sourceVolume,
        VolumeIdentity destinationVolume,
        CancellationToken cancellationToken)
    {
        // Wall-clock times are for the result only. Per-action durations use the monotonic clock.
        var startedAt = DateTimeOffset.Now;
        var run = new RunAccumulator();
        run.SetDurabilityMode(copier.DurabilityMode);
        progress.Begin(plan.Summary.BytesToTransfer, plan.Summary.TotalFilesToTransfer, SyncPhase.CreatingDirectories);
        // A fatal error set by any worker makes this true, so the remaining actions and stages are
        // skipped on every thread.
        bool Stopping() => cancellationToken.IsCancellationRequested || run.HasFatalError;

        foreach (var stage in scheduler.Stages)
        {
            if (Stopping())
            {
                break;
            }
            // This runs before every stage, including the first. A mismatch set here makes each
            // action in the stage see Stopping and do nothing.
            RecheckVolumes(plan, sourceVolume, destinationVolume, run);

            if (stage.Count > 0)
            {
                // The phase follows the stage's first action, and an empty stage leaves the
                // previous phase showing.
                progress.SetPhase(stage[0].Type switch
                {
                    SyncActionType.CreateDirectory => SyncPhase.CreatingDirectories,
                    SyncActionType.ArchiveDestinationItem => SyncPhase.Archiving,
                    _ => SyncPhase.Copying,
                });
            }

            // For example, with ParallelCopies 4, a stage holding only CreateDirectory actions
            // runs one at a time, while a stage with any copy runs four.
            var options = new ParallelOptions { MaxDegreeOfParallelism = stage.Any(action => action.Type.TransfersData()) ? scheduler.ParallelCopies : 1 };
            // The token is not handed to ForEachAsync. Cancellation is seen through Stopping, so
            // the remaining actions are skipped instead of ending in OperationCanceledException.
            await Parallel.ForEachAsync(stage, options, (action, _) =>
            {
                if (!Stopping())
                {
                    Execute(action, plan, run, Stopping);
                }
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            // A cancel request that arrives even after the last action still makes the run
            // Cancelled.
            run.SetFatal(new SyncError.Cancelled());
        }

        progress.SetPhase(SyncPhase.Finishing);
        // This runs after a cancel or failure too, so folders created before the stop still get
        // their times.
        FinishDirectories(plan, run);

        // Cancelled outranks Failed, which outranks warnings. For example, no failures but one
        // skipped file gives CompletedWithWarnings.
        var outcome = run.FatalError is SyncError.Cancelled ? SyncRunOutcome.Cancelled
            : run.HasFatalError || run.FilesFailed > 0 ? SyncRunOutcome.Failed
            : run.HasWarnings || plan.Warnings.Count > 0 || run.FilesSkipped > 0 ? SyncRunOutcome.CompletedWithWarnings
            : SyncRunOutcome.Success;
        var final = progress.Finish(outcome switch
        {
            SyncRunOutcome.Cancelled => SyncPhase.Cancelled,
            SyncRunOutcome.Failed => SyncPhase.Failed,
            _ => SyncPhase.Completed,
        });

        var errors = run.Errors.ToList();
        // The fatal error goes first unless an entry with its log code is already recorded, so it
        // is not listed twice.
        if (run.FatalError is { } fatal && errors.All(error => error.Code != fatal.LogCode))
        {
            errors.Insert(0, RecordedError.From(fatal));
        }

        var finishedAt = DateTimeOffset.Now;
        var result = new SyncRunResult
        {
            Id = runId,
            ProfileId = plan.ProfileId,
            PlanId = plan.Id,
            Mode = plan.Mode,
            Outcome = outcome,
            StartedAt = startedAt,
            FinishedAt = finishedAt,
            DurationSeconds = (finishedAt - startedAt).TotalSeconds,
            FilesCopied = run.FilesCopied,
            FilesUpdated = run.FilesUpdated,
            FilesSkipped = run.FilesSkipped,
            FilesFailed = run.FilesFailed,
            DirectoriesCreated = run.DirectoriesCreated,
            SymlinksWritten = run.SymlinksWritten,
            ItemsArchived = run.ItemsArchived,
            BytesTransferred = run.BytesTransferred,
            BytesArchived = run.BytesArchived,
            AverageBytesPerSecond = final.AverageBytesPerSecond,
            PeakBytesPerSecond = final.PeakBytesPerSecond,
            Verification = copier.VerificationMode,
            FilesVerified = run.FilesVerified,
            VerificationFailures = run.VerificationFailures,
            Durability = run.Durability,
            Errors = errors,
            Warnings = [.. plan.Warnings, .. run.Warnings],
        };

        // The log path is attached only when Write reports success. Write is documented never to
        // throw.
        return runLog is not null && runLog.Write(result, plan, profile, run.ActionResults)
            ? result with { LogFilePath = runLog.LogFilePath(runId) }
            : result;
    }

    /// <summary>
    /// Every expected failure becomes a record on the run, so one item's error never ends the
    /// stage. Cancellation is the exception: it becomes fatal.
    /// </summary>
    private void Execute(SyncAction action, SyncPlan plan, RunAccumulator run, Func<bool> stopping)
    {
        var started = clock.Now;
        var destination = action.RelativePath.ToFullPath(plan.DestinationRoot);
        // The relative path string identifies the file in every progress call.
        var key = action.RelativePath.Value;
        try
        {
            switch (action.Type)
            {
                case SyncActionType.CreateDirectory:
                    copier.CreateDirectory(action.RelativePath, destination);
                    run.RecordSuccess(action, 0, clock.Now - started, false, []);
                    progress.DirectoryCreated();
                    break;

                case SyncActionType.CopyNewFile:
                case SyncActionType.ReplaceChangedFile:
                    progress.FileStarted(key, action.ExpectedBytes, Strings.Phase_Copying);
                    var sink = new ProgressSink(progress, key, clock);
                    FileCopyEngine.FileResult copied;
                    try
                    {
                        // The comparator lets the copy confirm the source still matches what
                        // analysis planned. Stopping lets a long copy give up partway.
                        copied = copier.CopyFile(action.RelativePath, action.RelativePath.ToFullPath(plan.SourceRoot), destination,
                            action.SourceEntry!, comparator, action.Type == SyncActionType.ReplaceChangedFile, sink.ReportTotal, stopping);
                    }
                    catch (SyncException skipped) when (skipped.Error is SyncError.SourceChangedSinceAnalysis)
                    {
                        // A source that changed since planning is skipped, and return keeps the
                        // outer catches from also recording a failure.
                        run.RecordSkipped(action, skipped.Error.Message);
                        progress.FileFinished(key, succeeded: false, skipped: true);
                        return;
                    }
                    catch
                    {
                        // The file's progress entry is closed as failed before the outer catches
                        // record the error.
                        progress.FileFinished(key, succeeded: false);
                        throw;
                    }
                    run.RecordSuccess(action, copied.BytesWritten, clock.Now - started, copied.Verified, copied.MetadataProblems);
                    // Durability is tallied apart from success: the file's outcome, flush time and
                    // any warning.
                    run.RecordDurability(copied.DurabilityOutcome, copied.FlushSeconds, copied.DurabilityWarning, action.RelativePath);
                    progress.FileFinished(key, succeeded: true);
                    break;

                case SyncActionType.CreateSymlink:
                case SyncActionType.ReplaceSymlink:
                    var link = action.SourceEntry!;
                    // A link with no recorded target is written with an empty one. Links make no
                    // progress calls.
                    copier.WriteSymlink(action.RelativePath, link.SymlinkTarget ?? "", link.IsDirectoryLink, destination,
                        action.Type == SyncActionType.ReplaceSymlink);
                    run.RecordSuccess(action, 0, clock.Now - started, false, []);
                    break;

                case SyncActionType.ArchiveDestinationItem:
                    // An item that has already left the destination counts as skipped, not failed.
                    if (!fileSystem.Exists(destination))
                    {
                        run.RecordSkipped(action, Strings.Archive_ItemGone);
                        break;
                    }
                    Archive(action, destination, plan.ArchiveRoot!);
                    // Archived bytes come from the planned destination entry, or 0 when it has
                    // none.
                    run.RecordSuccess(action, action.DestinationEntry?.Size ?? 0, clock.Now - started, false, []);
                    progress.ItemArchived(key);
                    break;
            }
        }
        catch (SyncException failed)
        {
            if (failed.Error is SyncError.Cancelled)
            {
                run.SetFatal(failed.Error);
            }
            else
            {
                run.RecordFailure(action, failed.Error, clock.Now - started);
            }
        }
        catch (DurabilityException failed)
        {
            // The flush failure is counted on its own, then recorded as the item's failure.
            run.RecordFileFlushFailure();
            run.RecordFailure(action, new SyncError.DurabilityFailed(action.RelativePath, failed.Error), clock.Now - started);
        }
        catch (Exception failed) when (failed is IOException or UnauthorizedAccessException)
        {
            var code = FileSystemError.ErrnoOf(failed);
            // The errno decides whether this reads as the destination volume vanishing or as a
            // plain copy failure of this item.
            run.RecordFailure(action, FileSystemError.IndicatesVolumeLoss(code)
                ? new SyncError.VolumeDisappeared(EndpointRole.Destination)
                : new SyncError.CopyFailed(action.RelativePath, code, FileCopyEngine.SystemDetail(failed)), clock.Now - started);
        }
    }

    /// <summary>
    /// Re-reads each root's volume before a stage: another volume in its place, or one that can no
    /// longer be read, is fatal to the run; one that cannot be verified goes on, as at validation.
    /// </summary>
    private void RecheckVolumes(SyncPlan plan, VolumeIdentity sourceVolume, VolumeIdentity destinationVolume, RunAccumulator run)
    {
        // The source is checked first, then the destination. Both are checked even after the first
        // sets a fatal error.
        foreach (var (role, root, expected) in new[] { (EndpointRole.Source, plan.SourceRoot, sourceVolume), (EndpointRole.Destination, plan.DestinationRoot, destinationVolume) })
        {
            try
            {
                // Match and Unverifiable both let the run go on; only Mismatch stops it.
                if (expected.Compare(fileSystem.VolumeInfo(root).Identity) is VolumeIdentity.MatchResult.Mismatch mismatch)
                {
                    run.SetFatal(new SyncError.VolumeIdentityMismatch(role, mismatch.Reason));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                run.SetFatal(new SyncError.VolumeDisappeared(role));
            }
        }
    }

    /// <summary>
    /// Moves a destination item to the same relative place under the archive root. A folder whose contents were
    /// archived first already has its counterpart there, and is removed once it is empty.
    /// </summary>
    private void Archive(SyncAction action, string destination, string archiveRoot)
    {
        var target = action.RelativePath.ToFullPath(archiveRoot);
        var missing = new Stack<string>();
        // This walks up from the target's parent to the first existing real folder, stacking each
        // missing one. For example, if only archiveRoot exists and the target is
        // archiveRoot/a/b/x, the stack holds a/b over a, so a is created before a/b.
        for (var parent = Path.GetDirectoryName(target); parent is not null && !fileSystem.IsRealDirectory(parent); parent = Path.GetDirectoryName(parent))
        {
            missing.Push(parent);
        }
        while (missing.TryPop(out var parent))
        {
            fileSystem.CreateDirectory(parent);
        }

        // A folder whose contents were archived earlier in the run already exists at the target.
        // Its remaining children are moved in one by one, and the emptied source folder is
        // removed.
        if (action.DestinationEntry?.Kind == EntryKind.Directory && fileSystem.IsRealDirectory(target))
        {
            foreach (var child in fileSystem.Children(destination, action.RelativePath))
            {
                fileSystem.MoveItem(Path.Join(destination, child.RelativePath.LastComponent), Path.Join(target, child.RelativePath.LastComponent));
            }
            fileSystem.RemoveItem(destination);
            return;
        }

        // In every other case the whole item is moved in one step.
        fileSystem.MoveItem(destination, target);
    }

    /// <summary>
    /// The run-end pass over the folders this run created: their times set from the source, and, when the run's
    /// durability mode asks for it, their entries flushed.
    /// </summary>
    private void FinishDirectories(SyncPlan plan, RunAccumulator run)
    {
        // Only folders this run actually created are finished. Folders that already existed, or
        // failed to be created, are left alone.
        var created = run.ActionResults
            .Where(result => result.Succeeded && result.Type == SyncActionType.CreateDirectory)
            .Select(result => result.RelativePath)
            .ToHashSet();
        foreach (var action in plan.Actions.Where(action => action.Type == SyncActionType.CreateDirectory && created.Contains(action.RelativePath))
                     .OrderByDescending(action => action.RelativePath.Depth))
        {
            var path = action.RelativePath.ToFullPath(plan.DestinationRoot);
            try
            {
                fileSystem.ApplyMetadata(action.SourceEntry!, path, copier.MetadataPolicy);
                if (copier.DurabilityMode.RequestsFlush())
                {
                    run.RecordDirectoryTreeFlush(true, flusher.FlushDirectory(path, copier.DurabilityMode).Seconds);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or DurabilityException)
            {
                // A folder that cannot be finished is traced and counted as a failed flush, not as
                // an item error, and the loop moves on to the next folder.
                Trace.TraceWarning("AlneRio: finishing folder " + path + " failed: " + error.Message);
                run.RecordDirectoryTreeFlush(false, 0);
            }
        }
    }
}
