/*
 * Exercises the shell end to end in a throwaway folder. Each test writes a profiles file, builds
 * an AppModel over it as the program does, and drives it through Scheduler or LoadProfiles. It
 * then checks the returned outcome, the destination's files and what was saved back. The last test
 * checks SingleThreadLoop on its own.
 */
using AlneRio.Core.Domain;
using AlneRio.Core.Logging;
using AlneRio.Core.Persistence;
using AlneRio.Shell;
using static AlneRio.Core.Domain.SyncSchedule;

namespace AlneRio.Tests;

public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temp root and shares no files
    /// with another.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-app-").FullName;
    private string ProfilesFile => Path.Join(_root, "profiles.json");
    private string Logs => Path.Join(_root, "logs");
    private string Source => Path.Join(_root, "source");
    private string Destination => Path.Join(_root, "destination");

    public AppTests()
    {
        Directory.CreateDirectory(Source);
        Directory.CreateDirectory(Destination);
        File.WriteAllText(Path.Join(Source, "a.txt"), "alpha");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Every profile has a one-hour interval; the tests vary the kind, and whether it ran just now,
    /// to make it due or not.
    /// </summary>
    private SyncProfile Profile(ScheduleKind kind, SyncMode mode = SyncMode.Update) => new()
    {
        Name = "Test",
        SourcePath = Source,
        DestinationPath = Destination,
        Mode = mode,
        Schedule = new SyncSchedule { Kind = kind, IntervalHours = 1, Since = DateTimeOffset.UnixEpoch },
    };

    /// <summary>A model over a profiles file holding <paramref name="profiles"/>, as the program builds it.</summary>
    private AppModel Model(params SyncProfile[] profiles)
    {
        var store = new JsonProfileStore(ProfilesFile);
        store.Save(profiles);
        // The post callback runs actions inline, so ErrorRaised fires synchronously inside the
        // call that raised it, which the corrupt-file test relies on.
        var model = new AppModel(action => action(), embedded: false, store, new RunLogStore(Logs), stagingRoot: "");
        model.LoadProfiles();
        return model;
    }

    /// <summary>
    /// The 30-second timeout only matters while a run is still going in the same model, and each
    /// test here awaits its run before starting another.
    /// </summary>
    private static Task<AppModel.ScheduledRunOutcome?> RunIfDue(AppModel model, Guid id, bool connected = false) =>
        new Scheduler(model).RunIfDueAsync(id, connected, TimeSpan.FromSeconds(30));

    [Fact]
    public async Task ADueProfileRunsAndItsLastRunIsSaved()
    {
        var profile = Profile(ScheduleKind.Hourly);

        var outcome = await RunIfDue(Model(profile), profile.Id);

        var finished = Assert.IsType<AppModel.ScheduledRunOutcome.Finished>(outcome);
        Assert.Equal(SyncRunOutcome.Success, finished.Outcome);
        // a.txt holds alpha, five bytes, hence the file and byte counts in the headline and in the
        // saved profile.
        Assert.Equal("Finished: Copied 1 file (5 bytes).", outcome.ToString());
        Assert.Equal("alpha", File.ReadAllText(Path.Join(Destination, "a.txt")));
        var saved = Assert.Single(new JsonProfileStore(ProfilesFile).LoadAll());
        Assert.Equal(SyncRunOutcome.Success, saved.LastResult);
        Assert.Equal(1, saved.LastFilesTransferred);
        Assert.Equal(5, saved.LastBytesTransferred);
        Assert.NotNull(saved.LastAnalysisDate);
        Assert.NotNull(saved.LastSyncDate);
        Assert.True(File.Exists(Path.Join(Logs, $"run-{saved.LastRunId:D}.jsonl")));
    }

    /// <summary>
    /// An Off schedule does not run even when connected, an hourly one that just ran is not due,
    /// and a when-connected one runs only when connected is true.
    /// </summary>
    [Theory]
    [InlineData(ScheduleKind.Off, false, true, false)]
    [InlineData(ScheduleKind.Hourly, true, false, false)]
    [InlineData(ScheduleKind.WhenConnected, false, false, false)]
    [InlineData(ScheduleKind.WhenConnected, false, true, true)]
    public async Task OnlyADueProfileRuns(ScheduleKind kind, bool ranJustNow, bool connected, bool runs)
    {
        var profile = Profile(kind);
        if (ranJustNow) profile.LastSyncDate = DateTimeOffset.Now;

        var outcome = await RunIfDue(Model(profile), profile.Id, connected);

        Assert.Equal(runs, outcome is AppModel.ScheduledRunOutcome.Finished);
        Assert.Equal(runs, File.Exists(Path.Join(Destination, "a.txt")));
        if (!runs) Assert.Null(outcome);
    }

    [Fact]
    public async Task AnUnknownIdAProfileThatIsNotRunnableAndAMissingSourceFail()
    {
        // The empty name and the missing source each end as Failed, and the missing one's message
        // names its path; nothing is copied in any of the three cases.
        var unnamed = Profile(ScheduleKind.Hourly);
        unnamed.Name = "";
        var missing = Profile(ScheduleKind.Hourly);
        missing.SourcePath = Path.Join(_root, "missing");
        var model = Model(unnamed, missing);

        // A fresh Guid matches no saved profile.
        Assert.IsType<AppModel.ScheduledRunOutcome.Failed>(await RunIfDue(model, Guid.NewGuid()));
        Assert.IsType<AppModel.ScheduledRunOutcome.Failed>(await RunIfDue(model, unnamed.Id));
        var failed = Assert.IsType<AppModel.ScheduledRunOutcome.Failed>(await RunIfDue(model, missing.Id));
        Assert.Contains("missing", failed.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Destination));
    }

    [Fact]
    public async Task AMirrorThatWouldArchiveIsBlockedAndMovesNothing()
    {
        // A destination file the source lacks is one Mirror would archive; the scheduler's run
        // confirms nothing, so the safety gate holds the plan back.
        File.WriteAllText(Path.Join(Destination, "old.txt"), "old");
        var profile = Profile(ScheduleKind.WhenConnected, SyncMode.Mirror);

        var outcome = await RunIfDue(Model(profile), profile.Id, connected: true);

        var blocked = Assert.IsType<AppModel.ScheduledRunOutcome.Blocked>(outcome);
        Assert.NotEmpty(blocked.Reasons);
        Assert.StartsWith("Blocked: ", outcome.ToString());
        Assert.Equal(["old.txt"], Directory.EnumerateFileSystemEntries(Destination).Select(Path.GetFileName));
        // No run took place, so the saved profile still has no LastRunId.
        Assert.Null(Assert.Single(new JsonProfileStore(ProfilesFile).LoadAll()).LastRunId);
    }

    [Fact]
    public void ACorruptProfilesFileIsReportedNotThrown()
    {
        // Unparseable JSON makes LoadAll throw a SyncException, and its message is expected to
        // name a profiles.corrupt- file.
        File.WriteAllText(ProfilesFile, "{ not json");
        var model = new AppModel(action => action(), embedded: false, new JsonProfileStore(ProfilesFile), new RunLogStore(Logs), stagingRoot: "");
        var errors = new List<string>();
        model.ErrorRaised += (title, message) => errors.Add(message);

        model.LoadProfiles();

        Assert.Contains("profiles.corrupt-", Assert.Single(errors));
        Assert.Empty(model.Profiles);
    }

    [Fact]
    public void TheLoopRunsTheBodysContinuationsOnItsThreadAndRethrows()
    {
        using var loop = new SingleThreadLoop();
        var thread = Environment.CurrentManagedThreadId;
        var after = -1;

        loop.Run(async () =>
        {
            // Run installs the loop's context before calling the body, so the continuation after
            // Delay is posted to the loop and runs on the test's thread.
            await Task.Delay(10);
            after = Environment.CurrentManagedThreadId;
        });
        // The second body fails after yielding, and Run rethrows through GetAwaiter().GetResult(),
        // so the exception arrives unwrapped rather than as an AggregateException.
        var error = Assert.Throws<InvalidOperationException>(() => loop.Run(async () =>
        {
            await Task.Yield();
            throw new InvalidOperationException("body");
        }));

        Assert.Equal(thread, after);
        Assert.Equal("body", error.Message);
    }
}
