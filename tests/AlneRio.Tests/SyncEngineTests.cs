using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Logging;

namespace AlneRio.Tests;

public sealed class SyncEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-engine-").FullName;
    private string Source => Path.Join(_root, "source");
    private string Destination => Path.Join(_root, "destination");
    private string Logs => Path.Join(_root, "logs");

    public SyncEngineTests()
    {
        Directory.CreateDirectory(Path.Join(Source, "sub"));
        Directory.CreateDirectory(Destination);
        File.WriteAllText(Path.Join(Source, "a.txt"), "alpha");
        File.WriteAllText(Path.Join(Source, "sub", "b.txt"), "bravo");
        File.WriteAllText(Path.Join(Source, ".hidden"), "hidden");
        File.CreateSymbolicLink(Path.Join(Source, "link"), "a.txt");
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
        var coordinator = new SyncCoordinator(runLog: new RunLogStore(Logs), stagingRoot: "");
        var analysis = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
        var result = await coordinator.ExecuteAsync(analysis, profile, confirmation ?? SyncCoordinator.Confirmation.None, Guid.NewGuid(), null, CancellationToken.None);
        return (analysis, result);
    }

    [Fact]
    public async Task UpdateCopiesTheSourceTreeAndLogsTheRun()
    {
        var (analysis, result) = await Run(Profile(SyncMode.Update));

        Assert.Equal(3, analysis.Plan.Summary.FilesToCopy);
        Assert.Equal(SyncRunOutcome.Success, result.Outcome);
        Assert.Equal(3, result.FilesCopied);
        Assert.Equal("bravo", File.ReadAllText(Path.Join(Destination, "sub", "b.txt")));
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Join(Source, "a.txt")), File.GetLastWriteTimeUtc(Path.Join(Destination, "a.txt")));
        Assert.Equal("a.txt", new FileInfo(Path.Join(Destination, "link")).LinkTarget);
        Assert.True(File.Exists(Path.Join(Logs, $"run-{result.Id:D}.jsonl")));
        Assert.True(File.Exists(Path.Join(Logs, $"run-{result.Id:D}.txt")));
    }
}
