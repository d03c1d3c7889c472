/*
 * Tests persistence and run history: the JSON profile store's round trip, backup file, handling of
 * a corrupt file and reading of older files with defaults; profile validation, cloning and
 * duplication; schedule next-run times, including a missing local hour; the run log store's
 * listing, lookup, reading of damaged logs, behaviour when the log folder cannot be written, and
 * pruning; and BuildInfo reading its version and revision from assembly attributes. The assembly
 * attribute here supplies the revision the BuildInfo test expects for this assembly. Each instance
 * works in its own temporary root, deleted by Dispose.
 */
using System.Reflection;
using System.Text.Json;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Logging;
using AlneRio.Core.Persistence;

[assembly: AssemblyMetadata("SourceRevision", "rev-from-metadata")]

namespace AlneRio.Tests;

public sealed class ProfileAndHistoryTests : IDisposable
{
    /// <summary>
    /// A fresh root per test instance, so every store starts with no files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-store-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string In(string name) => Path.Join(_root, name);

    /// <summary>
    /// Every setting is given a non-default value, so a field that fails to round-trip shows as a
    /// difference; the two rules cover the case-sensitive and disabled flags.
    /// </summary>
    private static SyncProfile Sample(string name, SyncMode mode) => new()
    {
        Name = name,
        SourcePath = "/data/" + name,
        DestinationPath = "/backup/" + name,
        Mode = mode,
        Durability = DurabilityMode.Maximum,
        Verification = VerificationMode.VerifyCopiedFiles,
        MetadataPolicy = MetadataPolicy.Strict,
        HiddenFilePolicy = HiddenFilePolicy.Exclude,
        OnlineOnlyFiles = OnlineOnlyPolicy.WarnAndSkip,
        ExclusionRules = [new(ExclusionRule.RuleKind.FileExtension, "tmp", caseSensitive: true), new(ExclusionRule.RuleKind.Glob, "**/cache", isEnabled: false)],
        Schedule = new SyncSchedule { Kind = SyncSchedule.ScheduleKind.Weekly, Hour = 3, Minute = 30, Weekday = DayOfWeek.Sunday },
        DestinationVolume = new VolumeIdentity { VolumeUuid = "1234-ABCD", VolumeName = "Backup", TotalCapacity = 1L << 40, IsRemovable = true },
        LastResult = SyncRunOutcome.CompletedWithWarnings,
        LastRunId = Guid.NewGuid(),
    };

    [Fact]
    public void SavedProfilesLoadBackFieldByFieldWithCamelCaseCodes()
    {
        // Saving twice leaves a main file and a backup for the checks below.
        var store = new JsonProfileStore(In("profiles.json"));
        var saved = new[] { Sample("photos", SyncMode.Mirror), Sample("music", SyncMode.Update) };
        store.Save(saved);
        store.Save(saved);   // the second save keeps the first file as the backup

        // A new store instance reads from disk rather than from anything kept by the first one.
        var loaded = new JsonProfileStore(In("profiles.json")).LoadAll();

        // Profiles are compared through their serialised text with the store's options, so any
        // field lost in the round trip shows up; mode, schedule and volume are also compared as
        // values.
        Assert.Equal(saved.Select(p => JsonSerializer.Serialize(p, ProfileJson.Options)), loaded.Select(p => JsonSerializer.Serialize(p, ProfileJson.Options)));
        Assert.Equal(saved.Select(p => (p.Mode, p.Schedule, p.DestinationVolume)), loaded.Select(p => (p.Mode, p.Schedule, p.DestinationVolume)));
        // Exactly the main and backup files are in the root, sorted so the order is fixed.
        Assert.Equal([store.FilePath, store.BackupFilePath], Directory.GetFiles(_root).Order());   // no temporary file is left
        var text = File.ReadAllText(store.FilePath);
        // Each enum is expected as a camelCase string code, not a number.
        foreach (var code in new[] { "mirror", "update", "maximum", "verifyCopiedFiles", "strict", "exclude", "warnAndSkip", "fileExtension", "weekly", "sunday", "completedWithWarnings" })
        {
            Assert.Contains($": \"{code}\"", text);
        }
    }

    /// <summary>
    /// Rows: JSON cut off mid-object, an object with no profiles list, and an unknown mode code.
    /// </summary>
    [Theory]
    [InlineData("{ \"profiles\": [ {")]
    [InlineData("{ \"version\": 1 }")]
    [InlineData("{ \"profiles\": [ { \"mode\": \"sideways\" } ] }")]
    public void CorruptFileIsSetAsideAndReported(string content)
    {
        var store = new JsonProfileStore(In("profiles.json"));
        // Two saves so a backup exists before the main file is overwritten with bad content.
        store.Save([]);
        store.Save([]);   // now with a backup
        File.WriteAllText(store.FilePath, content);

        var error = Assert.Throws<SyncException>(() => store.LoadAll());

        var unreadable = Assert.IsType<ProfilesUnreadable>(error.Error);
        // The bad file is expected to be set aside under exactly one profiles.corrupt-*.json name.
        var kept = Assert.Single(Directory.GetFiles(_root, "profiles.corrupt-*.json"));
        Assert.Equal((kept, store.BackupFilePath), (unreadable.KeptAsPath, unreadable.BackupPath));
        Assert.Contains(Path.GetFileName(kept), error.Message);
        Assert.Contains(Path.GetFileName(store.BackupFilePath), error.Message);
        // After the set-aside a load finds nothing and returns an empty list; the following save
        // must not touch the kept copy.
        Assert.Empty(store.LoadAll());   // a later load starts afresh, and a save leaves the kept file alone
        store.Save([]);
        Assert.Equal(content, File.ReadAllText(kept));
    }

    [Fact]
    public void AFileFromBeforeTheNewerSettingsReadsWithDefaults()
    {
        // A numeric mode of 1 reads as Mirror, and the settings not in the file take their
        // defaults.
        File.WriteAllText(In("profiles.json"), "{ \"version\": 1, \"profiles\": [ { \"name\": \"old\", \"mode\": 1 } ] }");

        var profile = Assert.Single(new JsonProfileStore(In("profiles.json")).LoadAll());

        Assert.Equal(("old", SyncMode.Mirror, DurabilityMode.Durable, SyncSchedule.ScheduleKind.Off), (profile.Name, profile.Mode, profile.Durability, profile.Schedule.Kind));
    }

    [Fact]
    public void ProfileListsItsProblemsAndCopiesStayIndependent()
    {
        // A blank name, the same folder given with and without a trailing slash, and a glob rule
        // with no value: three problems.
        var profile = new SyncProfile { Name = " ", SourcePath = "/data/a/", DestinationPath = "/data/a", ExclusionRules = [new(ExclusionRule.RuleKind.Glob, "")] };
        Assert.Equal(3, profile.ValidationProblems.Count);   // no name, the same folder twice, a rule without a value
        Assert.False(profile.IsRunnable);

        var original = Sample("photos", SyncMode.Mirror);
        // The clone's rules are separate objects, so editing one leaves the original's value
        // alone, while the id stays the same.
        var clone = original.Clone();
        clone.ExclusionRules[0].Value = "changed";
        Assert.Equal("tmp", original.ExclusionRules[0].Value);
        Assert.Equal(original.Id, clone.Id);

        var at = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // A duplicate gets a new id, the given name and time for both timestamps, and no last
        // result or run id, but keeps the schedule.
        var copy = original.Duplicated("photos 2", at: at);
        Assert.NotEqual(original.Id, copy.Id);
        Assert.Equal(("photos 2", at, at), (copy.Name, copy.CreatedAt, copy.ModifiedAt));
        Assert.Equal((null, null, original.Schedule), (copy.LastResult, copy.LastRunId, copy.Schedule));
    }

    private static readonly DateTimeOffset Since = new(2025, 3, 3, 12, 0, 0, TimeSpan.Zero);   // a Monday

    [Theory]
    [InlineData(SyncSchedule.ScheduleKind.Hourly, null, "2025-03-03T18:00:00Z")]
    [InlineData(SyncSchedule.ScheduleKind.Daily, "2025-03-03T21:00:00Z", "2025-03-04T21:00:00Z")]
    [InlineData(SyncSchedule.ScheduleKind.Weekly, null, "2025-03-07T21:00:00Z")]
    [InlineData(SyncSchedule.ScheduleKind.Off, null, null)]
    public void ScheduleNamesItsNextRun(SyncSchedule.ScheduleKind kind, string? lastRun, string? expected)
    {
        // Weekday is only used by the weekly row; Off gives no next run, so the IsDue checks are
        // skipped.
        var schedule = new SyncSchedule { Kind = kind, Weekday = DayOfWeek.Friday, Since = Since };
        DateTimeOffset? last = lastRun is null ? null : DateTimeOffset.Parse(lastRun);

        var next = schedule.NextRun(last, TimeZoneInfo.Utc);

        Assert.Equal(expected is null ? null : DateTimeOffset.Parse(expected), next);
        // IsDue is false one second before the computed time and true at it.
        if (next is { } due)
        {
            Assert.False(schedule.IsDue(last, due.AddSeconds(-1), TimeZoneInfo.Utc));
            Assert.True(schedule.IsDue(last, due, TimeZoneInfo.Utc));
        }
    }

    [Fact]
    public void DailyScheduleFollowsTheZonesClockAndSkipsAMissingHour()
    {
        // +01:00, and +02:00 from the last Sunday of March, 02:00, when 02:00-03:00 does not exist.
        var summer = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday));
        // Standard offset of one hour, with the summer rule above adding another hour.
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test/Zone", TimeSpan.FromHours(1), "Test", "Test", "Test Summer", [summer]);
        var schedule = new SyncSchedule { Kind = SyncSchedule.ScheduleKind.Daily, Hour = 2, Minute = 30, Since = new(2025, 3, 29, 12, 0, 0, TimeSpan.Zero) };

        Assert.Equal(new DateTimeOffset(2025, 3, 31, 2, 30, 0, TimeSpan.FromHours(2)), schedule.NextRun(null, zone));   // 30 March 02:30 never happens
    }

    /// <summary>
    /// Analyses and executes once with no confirmations, writing into the given log store.
    /// </summary>
    private async Task<SyncRunResult> RunOnce(RunLogStore log, SyncProfile profile)
    {
        var coordinator = new SyncCoordinator(runLog: log, stagingRoot: "");
        var analysis = await coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
        return await coordinator.ExecuteAsync(analysis, profile, SyncCoordinator.Confirmation.None, Guid.NewGuid(), null, CancellationToken.None);
    }

    /// <summary>
    /// An Update profile over two fresh folders, the source holding one five-byte file.
    /// </summary>
    private SyncProfile Folders(string name)
    {
        var profile = new SyncProfile { Name = name, SourcePath = In(name + "-src"), DestinationPath = In(name + "-dst"), Mode = SyncMode.Update };
        Directory.CreateDirectory(profile.SourcePath);
        Directory.CreateDirectory(profile.DestinationPath);
        File.WriteAllText(Path.Join(profile.SourcePath, "a.txt"), "alpha");
        return profile;
    }

    [Fact]
    public async Task RunsAreListedFoundAndReadBack()
    {
        var log = new RunLogStore(In("logs"));
        var first = Folders("first");
        var second = Folders("second");
        // Two runs of the first profile and one of the second; the third run has b.txt new to
        // copy.
        var one = await RunOnce(log, first);
        var two = await RunOnce(log, second);
        File.WriteAllText(Path.Join(first.SourcePath, "b.txt"), "bravo");
        var three = await RunOnce(log, first);

        // Only the profile's own runs are listed, newest first; a limit of one keeps the newest.
        Assert.Equal([three.Id, one.Id], log.ListRuns(first.Id).Select(run => run.RunId));
        Assert.Equal([three.Id], log.ListRuns(first.Id, limit: 1).Select(run => run.RunId));

        var found = log.FindRun(three.Id)!;
        Assert.Equal((first.Id, "first", SyncMode.Update, SyncRunOutcome.Success), (found.ProfileId!.Value, found.ProfileName!, found.Mode!.Value, found.Outcome!.Value));
        // FileToOpen prefers the summary when one exists and gives null for an unknown run.
        Assert.Equal(log.SummaryFilePath(three.Id), log.FileToOpen(three.Id));
        Assert.Null(log.FileToOpen(Guid.NewGuid()));

        var records = log.ReadRecords(three.Id);
        // The distinct record kinds, in the order they first appear.
        Assert.Equal(["run.start", "plan.summary", "action", "run.finish"], records.Select(r => r.Kind).Distinct());
        Assert.Contains(records, r => r.Kind == "action" && r.Payload.GetProperty("path").GetString() == "b.txt");
        Assert.Contains("first", log.ReadSummary(three.Id));
        // The first record carries the build version.
        Assert.Equal(BuildInfo.Current.Version, records[0].Payload.GetProperty("build.version").GetString());
        Assert.Equal(log.LogFilePath(three.Id), three.LogFilePath);
    }

    [Fact]
    public async Task HistoryReadsARunWithoutSummaryOrFinishLine()
    {
        var log = new RunLogStore(In("logs"));
        var run = await RunOnce(log, Folders("cut"));
        File.Delete(log.SummaryFilePath(run.Id));
        var lines = File.ReadAllLines(log.LogFilePath(run.Id));
        // Every line but the last kept whole, the last cut to its first 20 characters.
        File.WriteAllLines(log.LogFilePath(run.Id), lines[..^1].Append(lines[^1][..20]));   // the finish line cut off mid-write

        var found = log.FindRun(run.Id);

        // The start line still gives the profile name, but no outcome can be read and no summary
        // exists.
        Assert.Equal(("cut", null, null), (found?.ProfileName, found?.Outcome, found?.SummaryFilePath));
        Assert.Equal(log.LogFilePath(run.Id), log.FileToOpen(run.Id));
        Assert.Null(log.ReadSummary(run.Id));
        // The cut last line is skipped, so one record fewer than lines.
        Assert.Equal(lines.Length - 1, log.ReadRecords(run.Id).Count);
    }

    [Fact]
    public async Task ARunWhoseLogCannotBeWrittenStillFinishes()
    {
        // A plain file stands where the log folder must go, so creating the folder fails.
        File.WriteAllText(In("logs"), "a file where the log folder should be");
        var log = new RunLogStore(In("logs"));

        var result = await RunOnce(log, Folders("unlogged"));

        // The run itself succeeds, with no log path, while the store records the failure and lists
        // nothing.
        Assert.Equal((SyncRunOutcome.Success, null), (result.Outcome, result.LogFilePath));
        Assert.IsType<SyncError.RunLogFailure>(log.LastFailure);
        Assert.Empty(log.ListRuns());
    }

    /// <summary>
    /// Rows: with a count limit of two, complete-older goes and three runs remain; with a one-byte
    /// limit, failed goes as well. In both, the run just written and the newest complete run
    /// survive even where the limits alone would keep fewer.
    /// </summary>
    [Theory]
    [InlineData(2, long.MaxValue, "complete-newest failed just-written")]
    [InlineData(100, 1L, "complete-newest just-written")]
    public async Task PruningKeepsTheRunJustWrittenAndTheNewestCompleteRun(int maximumCount, long maximumBytes, string expected)
    {
        var profile = Folders("pruned");
        // A real run gives the result and plan used as templates; its log goes to a separate
        // folder so it is not counted below.
        var result = await RunOnce(new RunLogStore(In("scratch-logs")), profile);
        var plan = (await new SyncCoordinator(stagingRoot: "").AnalyzeAsync(profile, null, _ => { }, CancellationToken.None)).Plan;
        var names = new Dictionary<Guid, string>();
        var written = DateTime.UtcNow.AddHours(-1);
        void Write(RunLogStore log, string name, SyncRunOutcome outcome)
        {
            // A copy of the real result with a new id and the chosen outcome.
            var run = result with { Id = Guid.NewGuid(), Outcome = outcome };
            names[run.Id] = name;
            Assert.True(log.Write(run, plan, profile, []));
            // Each write is one minute later than the last, starting an hour ago.
            File.SetLastWriteTimeUtc(log.LogFilePath(run.Id), written = written.AddMinutes(1));   // a clear order, whatever the clock's grain
        }

        var unlimited = new RunLogStore(In("logs"));
        Write(unlimited, "complete-older", SyncRunOutcome.Success);
        Write(unlimited, "complete-newest", SyncRunOutcome.CompletedWithWarnings);
        Write(unlimited, "failed", SyncRunOutcome.Failed);
        // Same folder but with limits, so the next write prunes what is already there.
        var limited = new RunLogStore(In("logs"), maximumCount, maximumBytes);
        Write(limited, "just-written", SyncRunOutcome.Cancelled);

        // ListRuns is newest first; reversing gives the oldest-first order of the expected
        // strings.
        Assert.Equal(expected, string.Join(' ', limited.ListRuns().Select(run => names[run.RunId]).Reverse()));
        Assert.Equal(limited.ListRuns().Count * 2, Directory.GetFiles(In("logs")).Length);   // summaries go with their logs
    }

    [Fact]
    public void BuildInfoReadsTheAssemblysOwnStamp()
    {
        var assembly = typeof(ProfileAndHistoryTests).Assembly;
        var build = BuildInfo.Read(assembly);

        // The version is the informational version up to any "+", and the revision comes from the
        // metadata attribute at the top of this file.
        Assert.Equal(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0], build.Version);
        Assert.Equal("rev-from-metadata", build.SourceRevision);
        Assert.StartsWith(build.Version + " · ", build.StampText);   // the test host's executable dates the build
        // The summary joins version, "built" with the stamp after the three-character separator,
        // and the revision.
        Assert.Equal($"{build.Version} · built {build.StampText[(build.Version.Length + 3)..]} · rev-from-metadata", build.SummaryText);

        // Without the metadata, the revision is the informational version's "+" suffix, shortened.
        var core = typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+');
        var coreBuild = BuildInfo.Read(typeof(BuildInfo).Assembly);
        // A revision longer than 12 characters is cut to 12, and with no "+" suffix there is none.
        Assert.Equal((core[0], core.Length > 1 ? core[1][..Math.Min(12, core[1].Length)] : null), (coreBuild.Version, coreBuild.SourceRevision));
    }
}
