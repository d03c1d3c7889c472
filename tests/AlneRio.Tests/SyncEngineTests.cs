/*
 * Drives SyncCoordinator end to end on a small real tree. The constructor builds a source holding
 * a plain file, a nested file, a hidden file and a relative symlink. Each test analyzes a profile
 * and then executes the resulting plan. Analysis and execution are separate calls, and tests use
 * the gap between them: files change on disk, a volume identity check is faulted, or a
 * confirmation is missing. FaultInjectingFileSystem wraps the real file system to inject faults or
 * watch copies, and the Run helper adds a run log so its files can be checked.
 */
using AlneRio.Core;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Planning;
using AlneRio.Core.Recovery;

namespace AlneRio.Tests;

public sealed class SyncEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-engine-").FullName;
    private string Source => Path.Join(_root, "source");
    private string Destination => Path.Join(_root, "destination");
    private string Logs => Path.Join(_root, "logs");

    public SyncEngineTests()
    {
        // Creating the sub folder also creates the source folder itself.
        Directory.CreateDirectory(Path.Join(Source, "sub"));
        Directory.CreateDirectory(Destination);
        File.WriteAllText(Path.Join(Source, "a.txt"), "alpha");
        File.WriteAllText(Path.Join(Source, "sub", "b.txt"), "bravo");
        File.WriteAllText(Path.Join(Source, ".hidden"), "hidden");
        // The target is relative, so the test can check that the destination link still points at
        // "a.txt" rather than at the source copy.
        File.CreateSymbolicLink(Path.Join(Source, "link"), "a.txt");
        // A fixed past time makes it possible to check that copying keeps the source's
        // modification time.
        File.SetLastWriteTimeUtc(Path.Join(Source, "a.txt"), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private SyncProfile Profile(SyncMode mode) => new()
    {
        Name = "Test",
        SourcePath = Source,
        DestinationPath = Destination,
        Mode = mode,
    };

    private async Task<(SyncCoordinator.AnalysisOutcome Analysis, SyncRunResult Result)> Run(SyncProfile profile, SyncCoordinator.Confirmation? confirmation = null)
    {
        // Logs go under the test root so their files can be found by run id.
        var coordinator = new SyncCoordinator(runLog: new RunLogStore(Logs), stagingRoot: "");
        var analysis = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
        // A fresh run id for each call; Confirmation.None is enough for plans that raise no
        // concerns.
        var result = await coordinator.ExecuteAsync(analysis, profile, confirmation ?? SyncCoordinator.Confirmation.None, Guid.NewGuid(), null, CancellationToken.None);
        return (analysis, result);
    }

    [Fact]
    public async Task UpdateCopiesTheSourceTreeAndLogsTheRun()
    {
        var (analysis, result) = await Run(Profile(SyncMode.Update));

        // a.txt, sub/b.txt and .hidden are the files to copy; the symlink is not counted among
        // them.
        Assert.Equal(3, analysis.Plan.Summary.FilesToCopy);
        Assert.Equal(SyncRunOutcome.Success, result.Outcome);
        Assert.Equal(3, result.FilesCopied);
        Assert.Equal("bravo", File.ReadAllText(Path.Join(Destination, "sub", "b.txt")));
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Join(Source, "a.txt")), File.GetLastWriteTimeUtc(Path.Join(Destination, "a.txt")));
        Assert.Equal("a.txt", new FileInfo(Path.Join(Destination, "link")).LinkTarget);
        // Each run writes a JSON-lines log and a text log, both named by the run id in the
        // hyphenated D format.
        Assert.True(File.Exists(Path.Join(Logs, $"run-{result.Id:D}.jsonl")));
        Assert.True(File.Exists(Path.Join(Logs, $"run-{result.Id:D}.txt")));
    }

    [Fact]
    public async Task AnalysisPlansTheCopiesAndLeavesTheDestinationAlone()
    {
        var profile = Profile(SyncMode.Update);
        // Excludes every .txt file, sub/b.txt included, leaving only .hidden and the link to
        // create.
        profile.ExclusionRules.Add(new ExclusionRule(ExclusionRule.RuleKind.FileExtension, "txt"));
        var coordinator = new SyncCoordinator(stagingRoot: "");

        var analysis = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);

        Assert.Equal([".hidden", "link"], analysis.Plan.Actions
            .Where(action => action.Type is SyncActionType.CopyNewFile or SyncActionType.CreateSymlink)
            .Select(action => action.RelativePath.Value).Order());
        Assert.Contains(analysis.Plan.Actions, action => action.Type == SyncActionType.ExcludeItem && action.RelativePath.Value == "a.txt");
        // sub is still planned as a directory to create even though its only file is excluded.
        Assert.Equal(1, analysis.Plan.Summary.DirectoriesToCreate);
        // Analysis alone must not write anything to the destination.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Destination));
    }

    [Fact]
    public async Task MirrorUpdatesAddsAndArchivesOnceConfirmed()
    {
        // The first Update run fills the destination; the edits below then give Mirror one update,
        // one new file and two deletions.
        await Run(Profile(SyncMode.Update));
        File.WriteAllText(Path.Join(Source, "a.txt"), "alpha, changed");
        File.WriteAllText(Path.Join(Source, "new.txt"), "new");
        File.Delete(Path.Join(Source, "sub", "b.txt"));
        File.Delete(Path.Join(Source, ".hidden"));
        var profile = Profile(SyncMode.Mirror);
        var coordinator = new SyncCoordinator(stagingRoot: "");
        var analysis = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
        File.Delete(Path.Join(Destination, ".hidden")); // gone before the run archives it: skipped, not a failure

        // Mirror archives destination items that are gone from the source, which raises concerns;
        // without confirming them, execution throws before touching anything.
        var refused = await Assert.ThrowsAsync<SyncException>(() => coordinator.ExecuteAsync(
            analysis, profile, SyncCoordinator.Confirmation.None, Guid.NewGuid(), null, CancellationToken.None));
        Assert.IsType<SyncError.ConfirmationRequired>(refused.Error);
        Assert.True(File.Exists(Path.Join(Destination, "sub", "b.txt")));

        // The confirmation acknowledges every concern id the decision raised and supplies the
        // typed phrase.
        var confirmation = new SyncCoordinator.Confirmation(
            analysis.Decision.Concerns.Select(concern => concern.Id).ToHashSet(), SafetyGate.TypedConfirmationPhrase);
        var result = await coordinator.ExecuteAsync(analysis, profile, confirmation, Guid.NewGuid(), null, CancellationToken.None);

        // Traced: a.txt is updated, new.txt copied, sub/b.txt archived, and .hidden skipped
        // because it vanished; that skip makes the outcome CompletedWithWarnings.
        Assert.Equal((1, 1, 1, 1), (result.FilesUpdated, result.FilesCopied, result.ItemsArchived, result.FilesSkipped));
        Assert.Equal(SyncRunOutcome.CompletedWithWarnings, result.Outcome);
        Assert.Equal("alpha, changed", File.ReadAllText(Path.Join(Destination, "a.txt")));
        Assert.False(File.Exists(Path.Join(Destination, "sub", "b.txt")));
        var archived = Path.Join(analysis.Plan.ArchiveRoot!, "sub", "b.txt");
        // Archived items go under .AlneRio-Archive in the destination, in a folder named by the
        // profile id in upper case, and keep their relative path.
        Assert.StartsWith(Path.Join(Destination, ".AlneRio-Archive", profile.Id.ToString("D").ToUpperInvariant()), archived);
        Assert.Equal("bravo", File.ReadAllText(archived));

        var again = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
        // A second analysis finds nothing to do, so the archive folder left in the destination is
        // not itself planned as work.
        Assert.False(again.Plan.Summary.HasWork);
    }

    [Fact]
    public async Task AVolumeSwappedAfterAnalysisStopsTheRunBeforeItWrites()
    {
        // Each coordinator fills in a volume UUID when the real volume reports none, so the
        // identity check has a value to compare on any host.
        static SyncCoordinator On(FaultController faults) => new(new FaultInjectingFileSystem(RealFileSystem.Shared, faults)
        {
            VolumeInfoOverride = (_, info) => info with { Identity = info.Identity with { VolumeUuid = info.Identity.VolumeUuid ?? "1234-ABCD" } },
        }, stagingRoot: "");
        var profile = Profile(SyncMode.Update);
        // Analysis runs with faults disabled.
        var analysis = await On(FaultController.Disabled).AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);

        // A fault programmed at the identity recheck stage; the test expects it to surface as a
        // volume mismatch.
        var result = await On(new FaultController(new ProgrammedFault(FaultStage.DuringVolumeIdentityRecheck, new FaultEffect.SucceedWithoutActing())))
            .ExecuteAsync(analysis, profile, SyncCoordinator.Confirmation.None, Guid.NewGuid(), null, CancellationToken.None);

        Assert.Equal(SyncRunOutcome.Failed, result.Outcome);
        Assert.Equal("volume_identity_mismatch", Assert.Single(result.Errors).Code);
        // The run fails with exactly one error and leaves the destination empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Destination));
    }

    [Fact]
    public async Task AMissingSourceFailsAnalysisWithTheValidatorsError()
    {
        var profile = Profile(SyncMode.Update);
        profile.SourcePath = Path.Join(_root, "missing");

        var failure = await Assert.ThrowsAsync<SyncException>(() =>
            new SyncCoordinator(stagingRoot: "").AnalyzeAsync(profile, null, _ => { }, CancellationToken.None));

        // SyncError values compare by value, so this checks both the role and the exact path.
        Assert.Equal(new SyncError.EndpointNotFound(EndpointRole.Source, profile.SourcePath), failure.Error);
    }

    [Fact]
    public async Task CancellingARunLeavesNoPartialFileBehind()
    {
        using var cancellation = new CancellationTokenSource();
        var partials = new System.Collections.Concurrent.ConcurrentBag<string>();
        // Wraps the real file system with faults disabled; only the copy hook is used.
        var fileSystem = new FaultInjectingFileSystem(RealFileSystem.Shared, FaultController.Disabled)
        {
            // The copy has written its partial file when this runs; the run is cancelled before it commits.
            AfterCopy = (_, partial) => { partials.Add(partial); cancellation.Cancel(); },
        };
        var profile = Profile(SyncMode.Update);
        var coordinator = new SyncCoordinator(fileSystem, stagingRoot: "");
        var analysis = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);

        var result = await coordinator.ExecuteAsync(analysis, profile, SyncCoordinator.Confirmation.None, Guid.NewGuid(), null, cancellation.Token);

        Assert.Equal(SyncRunOutcome.Cancelled, result.Outcome);
        // Every path the hook saw has the partial-file naming, and at least one copy got that far.
        Assert.All(partials, partial => Assert.True(PartialFileNaming.IsPartialName(Path.GetFileName(partial))));
        Assert.NotEmpty(partials);
        // No file remains anywhere in the destination, partial or final; empty directories are not
        // checked.
        Assert.Empty(Directory.EnumerateFiles(Destination, "*", SearchOption.AllDirectories));
    }
}
