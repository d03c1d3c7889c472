using System.Globalization;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Metrics;
using AlneRio.Core.Planning;
using AlneRio.Core.Recovery;
using AlneRio.Core.Transfer;

namespace AlneRio.Core;

/// <summary>
/// Orchestrates a sync end to end: folder resolution and preflight, scanning, comparison, planning,
/// the safety gate, and execution.
///
/// Analysis returns the plan and the safety gate's decision, and leaves showing the
/// confirmation to the UI. Nothing is copied, moved, written, or deleted until
/// <see cref="ExecuteAsync"/> is called with a <see cref="Confirmation"/> that satisfies the decision.
/// </summary>
public sealed class SyncCoordinator
{
    /// <summary>
    /// The reserved name of the archive directory at the destination root.
    /// </summary>
    public const string ArchiveDirectoryName = ".AlneRio-Archive";

    /// <summary>
    /// Format for the per-run subfolder under
    /// <c>.AlneRio-Archive/&lt;profile id&gt;/</c>. It holds no colons, which Windows rejects in paths.
    /// </summary>
    public const string ArchiveTimestampFormat = "yyyy-MM-dd-HHmmss";

    private readonly IFileSystem _fileSystem;
    private readonly IRunLog? _runLog;
    private readonly IMonotonicClock _clock;
    private readonly IFileFlusher _flusher;

    /// <summary>
    /// The machine's shared partial-file workspace root. Null turns the feature off: a copy whose destination is on a cloud folder then writes beside its destination again.
    /// Defaults to <see cref="StagingArea.DefaultRoot"/>.
    /// </summary>
    private readonly string? _stagingRoot;

    /// <summary>
    /// Resolves a located folder's raw path to the canonical form the rest of analysis uses.
    /// </summary>
    private readonly FolderLocator _locator;

    /// <param name="flusher">
    /// What lands a finished run's tallies on disk. Defaults to <see cref="PosixFileFlusher"/>.
    /// A caller that never runs a real sync, such as the tests, passes its own.
    /// </param>
    /// <param name="stagingRoot">
    /// The machine's shared partial-file workspace root. Defaults to <see cref="StagingArea.DefaultRoot"/>;
    /// pass an empty string to keep partial files beside their destinations always.
    /// </param>
    public SyncCoordinator(
        IFileSystem? fileSystem = null,
        IRunLog? runLog = null,
        IMonotonicClock? clock = null,
        IFileFlusher? flusher = null,
        string? stagingRoot = null,
        FolderLocator? locator = null)
    {
        _fileSystem = fileSystem ?? RealFileSystem.Shared;
        _runLog = runLog;
        _clock = clock ?? SystemMonotonicClock.Shared;
        // Must come after _clock is assigned, because the default flusher is built from it.
        _flusher = flusher ?? new PosixFileFlusher(_clock);
        // A blank string is accepted as "off" rather than a root that resolves to the working
        // directory — "" is the one value a hand-edited settings file could leave here.
        _stagingRoot = stagingRoot is null ? StagingArea.DefaultRoot : (stagingRoot.Length == 0 ? null : stagingRoot);
        // Uses _fileSystem, so it must follow that assignment.
        _locator = locator ?? new FolderLocator(_fileSystem);
    }

    /// <summary>
    /// The tag a run with this identity stages its in-progress bytes under. It is derived with
    /// <see cref="PartialFileNaming.RunTag"/>, the same derivation partial-file recovery uses to read it back.
    /// </summary>
    public static string PartialFileTag(Guid runId)
    {
        return PartialFileNaming.RunTag(runId);
    }

    /// <summary>
    /// The outcome of analysis, shown to the user before anything runs.
    /// </summary>
    /// <param name="Plan">The planned work, with its risk categories and warnings.</param>
    /// <param name="Decision">The safety gate's decision on the plan.</param>
    /// <param name="SourceVolume">Identity of the source's volume.</param>
    /// <param name="DestinationVolume">Identity of the destination's volume.</param>
    /// <param name="PartialFiles">Partial files left at the destination by earlier interrupted syncs.</param>
    /// <param name="RefreshedSourcePath">The refreshed source path when locating it changed the configured one; otherwise null.</param>
    /// <param name="RefreshedDestinationPath">The refreshed destination path when locating it changed the configured one; otherwise null.</param>
    public sealed record AnalysisOutcome(
        SyncPlan Plan,
        Planning.SafetyGate.Decision Decision,
        VolumeIdentity SourceVolume,
        VolumeIdentity DestinationVolume,
        PartialFileSummary? PartialFiles,
        string? RefreshedSourcePath,
        string? RefreshedDestinationPath
    );

    /// <summary>
    /// Analyzes a profile: resolves its source and destination, scans both, compares and plans the work. Never acts on the destination.
    /// </summary>
    public Task<AnalysisOutcome> AnalyzeAsync(
        SyncProfile profile,
        Action<ScanProgress>? onScanProgress,
        Action<SyncPhase> onPhase,
        CancellationToken cancellationToken)
    {
        // Validation failures and cancellation are handed to the returned Task rather than thrown at this call,
        // so a consumer has one path out: its await.
        try
        {
            // Completes synchronously: Analyze has no asynchronous work in it.
            return Task.FromResult(Analyze(profile, onScanProgress, onPhase, cancellationToken));
        }
        catch (OperationCanceledException cancellation)
        {
            // The exception's own token is preferred when it is the one cancelled.
            // Task.FromCanceled needs a cancelled token, so a cancellation exception whose tokens
            // are both unsignalled faults the Task instead.
            CancellationToken token = cancellation.CancellationToken.IsCancellationRequested
                ? cancellation.CancellationToken
                : cancellationToken;
            return token.IsCancellationRequested ? Task.FromCanceled<AnalysisOutcome>(token) : Task.FromException<AnalysisOutcome>(cancellation);
        }
        catch (Exception exception)
        {
            return Task.FromException<AnalysisOutcome>(exception);
        }
    }

    /// <summary>
    /// The synchronous body of <see cref="AnalyzeAsync"/>, which wraps it so a failure or cancellation reaches the Task rather than this caller (see there).
    /// </summary>
    private AnalysisOutcome Analyze(SyncProfile profile,
        Action<ScanProgress>? onScanProgress,
        Action<SyncPhase> onPhase,
        CancellationToken cancellationToken)
    {
        // Reported before the first cancellation check, so a consumer sees the phase even for a
        // run cancelled at once.
        onPhase(SyncPhase.Validating);
        cancellationToken.ThrowIfCancellationRequested();

        // A blank or whitespace-only path counts as not chosen.
        if (string.IsNullOrWhiteSpace(profile.SourcePath))
        {
            throw new SyncError.FolderNotChosen(EndpointRole.Source).ToException();
        }

        if (string.IsNullOrWhiteSpace(profile.DestinationPath))
        {
            throw new SyncError.FolderNotChosen(EndpointRole.Destination).ToException();
        }

        // Resolve the configured paths to the folders actually in use, before any preflight
        // or volume work, which need the real path.
        LocatedFolder sourceResolved = _locator.Locate(profile.SourcePath, profile.SourceVolume);
        LocatedFolder destinationResolved = _locator.Locate(profile.DestinationPath, profile.DestinationVolume);

        ValidatedEndpoints endpoints = new EndpointValidator(_fileSystem).Validate(
            sourceResolved.Path,
            destinationResolved.Path,
            profile.SourceVolume,
            profile.DestinationVolume,
            profile.Mode,
            0L);

        ExclusionEngine exclusions = new(profile.ExclusionRules, profile.HiddenFilePolicy);
        SyncScanner scanner = new(_fileSystem, exclusions);
        // Matching is case-sensitive only when both volumes are; if either side folds case, names
        // that differ only in case must pair up.
        bool caseSensitiveMatching = endpoints.SourceVolume.Identity.IsCaseSensitive &&
                                     endpoints.DestinationVolume.Identity.IsCaseSensitive;

        // Free space is deliberately left off the preflight: the capacity check happens in planning,
        // against the space the destination has free.
        onPhase(SyncPhase.ScanningSource);
        ScanResult source = scanner.Scan(
            endpoints.CanonicalSourcePath,
            EndpointRole.Source,
            caseSensitiveMatching,
            onProgress: onScanProgress,
            cancellationToken: cancellationToken);
        // Checked between the scans so a cancel during the source scan does not start the
        // destination scan.
        cancellationToken.ThrowIfCancellationRequested();

        onPhase(SyncPhase.ScanningDestination);
        ScanResult destination = scanner.Scan(
            endpoints.CanonicalDestinationPath,
            EndpointRole.Destination,
            caseSensitiveMatching,
            onProgress: onScanProgress,
            cancellationToken: cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        onPhase(SyncPhase.Planning);

        // The cloud classification of each side: a declared cloud folder, or else a root that holds online-only items.
        var sourceCloud = _fileSystem.CloudFolder(endpoints.CanonicalSourcePath)
            ?? CloudFolderFromOnlineOnlyItems(source, endpoints.CanonicalSourcePath);
        var destinationCloud = _fileSystem.CloudFolder(endpoints.CanonicalDestinationPath)
            ?? CloudFolderFromOnlineOnlyItems(destination, endpoints.CanonicalDestinationPath);

        // Writing straight onto the cloud folder would wait for its provider to send every byte; when the shared staging root is usable
        // and on the destination's volume, every copy stages its partial file there first instead.
        string? stagingDirectory = null;
        // Staging is only considered for a cloud destination, and IsOnVolume answers false
        // whenever the volume cannot be determined.
        if (destinationCloud is not null && _stagingRoot is not null && new StagingArea(_stagingRoot, _fileSystem).IsOnVolume(endpoints.DestinationVolume.VolumeKey))
        {
            stagingDirectory = _stagingRoot;
        }

        // Computed once per analysis, so the archive path the review shows is the one the run uses.
        // Only modes that can remove destination items get an archive root.
        string? archiveRoot = null;
        if (SyncModeText.CanRemoveDestinationItems(profile.Mode))
        {
            // Local time with the invariant culture keeps the digits stable across locales. The
            // profile id is written in uppercase hyphenated form, so every run of a profile shares
            // one folder.
            archiveRoot = Path.Join(endpoints.CanonicalDestinationPath, ArchiveDirectoryName, profile.Id.ToString("D").ToUpperInvariant(), DateTime.Now.ToString(ArchiveTimestampFormat, CultureInfo.InvariantCulture));
        }

        // Either side being a cloud folder is enough to mark the comparison as involving one.
        SyncPlanner planner = new(new FileComparator(endpoints.SourceVolume.Identity, endpoints.DestinationVolume.Identity, InvolvesCloudFolder: sourceCloud is not null || destinationCloud is not null));
        SyncPlanner.Input plannerInput = new()
        {
            ProfileId = profile.Id,
            Mode = profile.Mode,
            SourceRoot = endpoints.CanonicalSourcePath,
            DestinationRoot = endpoints.CanonicalDestinationPath,
            Source = source,
            Destination = destination,
            SourceVolume = endpoints.SourceVolume.Identity,
            DestinationVolume = endpoints.DestinationVolume.Identity,
            IsSameVolume = endpoints.IsSameVolume,
            DestinationFreeBytes = endpoints.DestinationVolume.AvailableBytes,
            DestinationCaseSensitive = caseSensitiveMatching,
            ArchiveRoot = archiveRoot,
            // The archive lives under the destination root, so it is on the destination volume.
            ArchiveIsOnDestinationVolume = true,
            PreflightWarnings = endpoints.Warnings,
            OnlineOnlyPolicy = profile.OnlineOnlyFiles,
            SourceCloud = sourceCloud,
            DestinationCloud = destinationCloud,
            StagingDirectory = stagingDirectory,
            SourceFreeBytes = endpoints.SourceVolume.AvailableBytes,
        };
        SyncPlan plan = planner.MakePlan(plannerInput, cancellationToken);

        // Partial files from earlier interrupted syncs: noted on the plan as a warning whose category is
        // SyncWarning.WarningCategory.OrphanedPartialFile.
        IReadOnlyList<PartialFileRecord> leftovers;
        try
        {
            // Only IO and access failures are absorbed here; cancellation still propagates.
            leftovers = new PartialFileRecovery(_fileSystem).Discover(endpoints.CanonicalDestinationPath, cancellationToken: cancellationToken);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A destination that cannot be searched for leftovers reports none.
            leftovers = Array.Empty<PartialFileRecord>();
        }

        PartialFileSummary partialFiles = new(leftovers);
        if (partialFiles.HasAnything)
        {
            plan = plan.AddingWarning(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.OrphanedPartialFile,
                Message = string.Format(AlneRio.Core.Resources.Strings.Coord_PartialsFound,
                              partialFiles.Headline),
            });
        }

        // Evaluated after the leftover-partials warning is added, so the gate's decision covers
        // the plan as the user sees it.
        SafetyGate.Decision decision = new SafetyGate(profile.SafetyThresholds).Evaluate(plan);
        return new AnalysisOutcome(
            plan,
            decision,
            endpoints.SourceVolume.Identity,
            endpoints.DestinationVolume.Identity,
            partialFiles,
            RefreshedSourcePath: sourceResolved.WasRefreshed ? sourceResolved.Path : null,
            RefreshedDestinationPath: destinationResolved.WasRefreshed ? destinationResolved.Path : null);
    }

    /// <summary>
    /// A cloud classification of kind <see cref="CloudFolderInfo.CloudKind.OnlineOnlyItems"/> for a scanned root that holds
    /// online-only (dataless) items; null when nothing in the scan is dataless.
    /// </summary>
    internal static CloudFolderInfo? CloudFolderFromOnlineOnlyItems(ScanResult scan, string root)
    {
        // Stops at the first dataless entry; an empty scan yields null.
        if (!scan.OrderedEntries.Any(entry => entry.IsDataless))
        {
            return null;
        }

        // The trailing separator is trimmed so a root ending in one still yields its folder name.
        // A filesystem root such as "/" yields "", and the whole root is shown instead.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(root));
        return new CloudFolderInfo
        {
            Kind = CloudFolderInfo.CloudKind.OnlineOnlyItems,
            DisplayName = name.Length > 0 ? name : root,
        };
    }

    /// <summary>
    /// Runs an analyzed plan once its decision has no blockers and <paramref name="confirmation"/> satisfies it.
    /// </summary>
    public async Task<SyncRunResult> ExecuteAsync(
        AnalysisOutcome outcome,
        SyncProfile profile,
        Confirmation confirmation,
        Guid runId,
        Action<TransferProgress>? onProgress,
        CancellationToken cancellationToken)
    {
        // Only the first blocker is raised; any others are reported when the plan is analyzed
        // again.
        if (outcome.Decision.Blockers.Count > 0)
        {
            throw outcome.Decision.Blockers[0].ToException();
        }

        // A decision that needs no confirmation accepts any Confirmation, including None.
        if (outcome.Decision.RequiresConfirmation && !confirmation.IsSatisfying(outcome.Decision))
        {
            throw new SyncError.ConfirmationRequired().ToException();
        }

        // The user's handler is arbitrary: one that throws must lose that one update, not the sync.
        ProgressAggregator progressAggregator =
            new(_clock, null, ProgressAggregator.DefaultPublishInterval, ProgressAggregator.DefaultSampleInterval);
        progressAggregator.OnSnapshot(snapshot =>
        {
            try
            {
                onProgress?.Invoke(snapshot);
            }
            catch (Exception rejected)
            {
                System.Diagnostics.Trace.TraceWarning("AlneRio: the progress handler failed: " + rejected.Message);
            }
        });

        // Before the run stages anything: reclaim what earlier runs left in the staging root.
        if (_stagingRoot is not null)
        {
            // Runs before this run's directory is prepared, because a sweep with no active tag
            // would otherwise remove it. It runs even when this plan stages nothing.
            new StagingArea(_stagingRoot, _fileSystem).Sweep();
        }

        SyncPlan plan = outcome.Plan;
        string? runStagingDirectory = null;
        if (plan.StagingDirectory is { } stagingRoot)
        {
            // Prepared and checked again at run time, because the staging root may have changed
            // volume or become unwritable since analysis.
            runStagingDirectory = PrepareRunStaging(stagingRoot, plan.DestinationRoot, runId);
            if (runStagingDirectory is null)
            {
                // Staging could not be prepared, so copies write beside their destinations; the plan says so.
                plan = plan.AddingWarning(new SyncWarning
                {
                    Category = SyncWarning.WarningCategory.Other,
                    Message = Resources.Strings.Coord_StagingFallback,
                });
            }
        }

        // A null staging directory means the copier writes partial files beside their
        // destinations.
        FileCopyEngine copier = new(_fileSystem, profile.Verification, profile.MetadataPolicy, profile.Durability, _flusher, runId, runStagingDirectory);
        SyncExecutor executor = new(_fileSystem,
            copier,
            TransferScheduler.For(plan),
            new FileComparator(outcome.SourceVolume, outcome.DestinationVolume, InvolvesCloudFolder: plan.InvolvesCloudFolder),
            progressAggregator,
            _clock,
            _runLog,
            _flusher);
        try
        {
            return await executor.ExecuteAsync(plan, runId, profile, outcome.SourceVolume, outcome.DestinationVolume, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Best-effort, like the executor's own deletes: an unswept directory is bounded, its bytes never left the volume, and the next launch sweep reclaims it.
            if (runStagingDirectory is not null)
            {
                // Runs on success, failure and cancellation alike. The run directory is the
                // staging root joined with the tag, so it always has a parent.
                new StagingArea(Path.GetDirectoryName(runStagingDirectory)!, _fileSystem).RemoveRunDirectory(runStagingDirectory);
            }
        }
    }

    /// <summary>
    /// The run's subdirectory of the staging root, or null when the subdirectory cannot be created or is not on <paramref name="destinationRoot"/>'s volume.
    /// </summary>
    /// <remarks>
    /// Every failure is swallowed: storing in-progress bytes somewhere faster must never be the reason a sync fails.
    /// </remarks>
    private string? PrepareRunStaging(string stagingRoot, string destinationRoot, Guid runId)
    {
        StagingArea area = new(stagingRoot, _fileSystem);

        string runDirectory;
        try
        {
            // Creates any missing ancestors of the staging root as well as the run's own
            // directory.
            runDirectory = area.PrepareRunDirectory(PartialFileTag(runId));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }

        try
        {
            string volumeKey = _fileSystem.VolumeInfo(destinationRoot).VolumeKey;
            // The run directory exists by now, so its own volume is asked rather than that of an
            // ancestor.
            if (new StagingArea(runDirectory, _fileSystem).IsOnVolume(volumeKey))
            {
                return runDirectory;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The identity could not be read, which says nothing about whether the directory shares the volume — removed below instead.
        }

        // Not on the destination volume, or nobody could tell: the run directory is removed again.
        area.RemoveRunDirectory(runDirectory);
        return null;
    }

    /// <summary>
    /// What the user has acknowledged: the concerns and the phrase the user typed, if any.
    /// </summary>
    public sealed record Confirmation(IReadOnlySet<string> AcknowledgedConcernIds, string? TypedPhrase)
    {
        /// <summary>
        /// Acknowledges nothing and types nothing, so it satisfies only decisions that need no
        /// confirmation. Concern ids are compared ordinally.
        /// </summary>
        public static Confirmation None { get; } = new(new HashSet<string>(StringComparer.Ordinal), null);

        /// <summary>Whether this confirmation satisfies <paramref name="decision"/>.</summary>
        public bool IsSatisfying(Planning.SafetyGate.Decision decision)
        {
            return decision.IsSatisfiedBy(AcknowledgedConcernIds, TypedPhrase);
        }
    }
}
