/*
 * Exercises archived-run listing, browsing and deletion, the volume checks that guard deletion,
 * endpoint validation, re-finding a folder after its mount point moves, a polling volume monitor,
 * and cloud folder detection from a sync client's config file. Each ArchiveAndVolumeTests instance
 * works in its own temporary root, which Dispose deletes. Reporting wraps the real filesystem so a
 * test can make the live volume report any UUID and mount source. The mount test relies on the
 * mount and umount programs succeeding, since it asserts a zero exit code. CloudFolderTests
 * changes a process-wide environment variable, so its collection runs with parallelization
 * disabled.
 */
using System.Diagnostics;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Planning;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;

namespace AlneRio.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own fresh temporary root and
/// shares no folders with other tests.
/// </summary>
public sealed class ArchiveAndVolumeTests : IDisposable
{
    /// <summary>
    /// Used as the last path component of a run folder inside an archive session folder in the
    /// deletion tests.
    /// </summary>
    private const string RunName = "2024-01-02-030405";
    /// <summary>
    /// Created when the instance is built, before the test body runs, so every Dir call below has a
    /// root to create folders under.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-archive-").FullName;

    /// <summary>
    /// The mount test unmounts in its finally block before this runs, so the recursive delete only
    /// meets ordinary folders.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Joins the parts under the root and creates every missing folder on the way, returning the
    /// full path; calling it again on an existing folder just returns the path.
    /// </summary>
    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Join([_root, .. parts])).FullName;

    /// <summary>The real filesystem, its volume reporting the given UUID and mount source (this machine has no UUIDs).</summary>
    private static FaultInjectingFileSystem Reporting(string? uuid, string? source = null) => new(RealFileSystem.Shared, FaultController.Disabled)
    {
        VolumeInfoOverride = (_, info) => info with { Identity = info.Identity with { VolumeUuid = uuid, MountSource = source } },
    };

    /// <summary>
    /// Only the relative path is set; the remaining arguments are null or zero, so DeleteRuns has
    /// to judge the run from its path and the volume alone.
    /// </summary>
    private static ArchiveRun Run(string relativePath) => new(RelativePath.ParseOrThrow(relativePath), null, null, 0, 0, 0);

    // ---- archived runs

    [Fact]
    public async Task MirrorRunArchiveIsListedBrowsedAndDeleted()
    {
        var source = Dir("source");
        // Dir creates destination/old, and GetDirectoryName steps back to destination, so the
        // destination starts with an "old" folder that the source does not have.
        var destination = Path.GetDirectoryName(Dir("destination", "old"))!;
        File.WriteAllText(Path.Join(source, "kept.txt"), "kept");
        File.WriteAllText(Path.Join(destination, "old", "gone.txt"), "gone!");
        // Mirror mode makes old/gone.txt, which is absent from the source, something to take out
        // of the destination; the assertions below show it ends up in an archive run rather than
        // being lost.
        var profile = new SyncProfile { Name = "Mirror", SourcePath = source, DestinationPath = destination, Mode = SyncMode.Mirror };
        var c = new SyncCoordinator(stagingRoot: "");
        var a = await c.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
        // Every concern id raised by the analysis is acknowledged and the typed phrase is
        // supplied, so execution is not stopped at the safety gate.
        var result = await c.ExecuteAsync(a, profile,
            new SyncCoordinator.Confirmation(a.Decision.Concerns.Select(x => x.Id).ToHashSet(), SafetyGate.TypedConfirmationPhrase),
            Guid.NewGuid(), null, CancellationToken.None);
        Assert.Equal(0, result.FilesFailed);
        // The old folder is gone from the destination itself.
        Assert.False(Directory.Exists(Path.Join(destination, "old")));

        // The archive itself is never archived by the next run.
        Assert.Equal(0, (await c.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None)).Plan.Summary.ItemsToArchive);

        // A separate manager reads what the run left in the destination's archive.
        var manager = new ArchiveManager(RealFileSystem.Shared);
        var overview = manager.Overview(destination);
        Assert.True(overview.CapacityBytes >= overview.AvailableBytes && overview.AvailableBytes > 0);
        var run = Assert.Single(overview.Runs);
        Assert.Equal(profile.Id, run.SessionId);
        Assert.InRange(run.Timestamp!.Value, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
        // One file of 5 bytes: "gone!" is five characters.
        Assert.Equal((1, 5L), (run.Files, run.Bytes));
        var item = Assert.Single(manager.Contents(run, destination));
        // The archived item keeps its path relative to the destination, not to the run folder.
        Assert.Equal(("old/gone.txt", 5L), (item.RelativePath.Value, item.Size));
        var runFolder = run.RelativePath.ToFullPath(destination);

        // This machine's volume has no UUID: the recorded identity cannot be verified, so nothing goes.
        var recorded = RealFileSystem.Shared.VolumeIdentityOf(destination);
        // The recorded identity is the real, UUID-less one, so the refusal text embeds the
        // nothing-recorded volume message.
        var refused = manager.DeleteRuns([run], destination, recorded);
        Assert.Equal(string.Format(Strings.Archive_RefusedUnverifiable, Strings.Volume_NothingRecorded), Assert.Single(refused.Refusals));
        Assert.True(Directory.Exists(runFolder));

        // Here the live volume reports "1111-2222" and the recorded identity is given the same
        // UUID, so the check passes and the whole run goes: one file, five bytes.
        var report = new ArchiveManager(Reporting("1111-2222")).DeleteRuns([run], destination, recorded with { VolumeUuid = "1111-2222" });
        Assert.Empty(report.Refusals.Concat(report.Failures));
        Assert.Equal((1, 5L), (report.FilesRemoved, report.BytesReclaimed));
        Assert.False(Directory.Exists(runFolder));
        // Once its folder is deleted, the run no longer appears in the overview.
        Assert.Empty(manager.Overview(destination).Runs);
    }

    /// <summary>
    /// Sets up a real run with a file, an outside folder with a file, a copy of the session/run
    /// layout outside the archive folder, and a symlink inside the archive folder pointing outside;
    /// each case then aims DeleteRuns at one wrong target.
    /// </summary>
    [Theory]
    [InlineData("session-only")]
    [InlineData("not-archive")]
    [InlineData("leads-outside")]
    [InlineData("other-drive")]
    public void DeleteRunsRefusesAnythingButOneRunOnTheRecordedDrive(string kind)
    {
        var session = Guid.NewGuid().ToString("D");
        var destination = Dir("destination");
        var kept = Path.Join(Dir("destination", ".AlneRio-Archive", session, RunName), "f.txt");
        var outside = Path.Join(Dir("outside", RunName), "f.txt");
        Directory.CreateDirectory(Path.Join(destination, "elsewhere", session, RunName));
        var linked = Guid.NewGuid().ToString("D");
        // The link sits where a session folder would be, so linked/RunName resolves to
        // outside/RunName.
        Directory.CreateSymbolicLink(Path.Join(destination, ".AlneRio-Archive", linked), Path.Join(_root, "outside"));
        File.WriteAllText(kept, "x");
        File.WriteAllText(outside, "x");

        // session-only stops one level short of a run; not-archive lies outside the archive
        // folder; leads-outside passes through the symlink; other-drive names the real run.
        var path = kind switch
        {
            "session-only" => $".AlneRio-Archive/{session}",
            "not-archive" => $"elsewhere/{session}/{RunName}",
            "leads-outside" => $".AlneRio-Archive/{linked}/{RunName}",
            _ => $".AlneRio-Archive/{session}/{RunName}",
        };
        // The live volume always reports "live"; only the other-drive case records a different
        // UUID, so every other case must be refused by its path alone.
        var report = new ArchiveManager(Reporting("live")).DeleteRuns(
            [Run(path)], destination, new VolumeIdentity { VolumeUuid = kind == "other-drive" ? "recorded" : "live" });

        // A UUID difference is expected as a failure wrapping the recorded-then-live UUID message;
        // the path cases are expected as refusals naming the path.
        var expected = kind switch
        {
            "leads-outside" => string.Format(Strings.Archive_RefusedResolvesOutside, path),
            "other-drive" => string.Format(Strings.Archive_FailedMismatch, string.Format(Strings.Volume_UuidDiffers, "recorded", "live")),
            _ => string.Format(Strings.Archive_RefusedNotSingleRun, path),
        };
        // Exactly one message is expected across refusals and failures together.
        Assert.Equal(expected, Assert.Single(report.Refusals.Concat(report.Failures)));
        Assert.Equal(0, report.FilesRemoved);
        // In every case both the run's own file and the outside file survive.
        Assert.True(File.Exists(kept) && File.Exists(outside));
    }

    /// <summary>
    /// A tmpfs is mounted at a folder inside a run; deletion removes the run's own file but refuses
    /// the mounted folder by its name relative to the run, leaving the other drive's file in place.
    /// </summary>
    [Fact]
    public void DeleteRunsLeavesAMountedDriveInsideARunAlone()
    {
        var destination = Dir("destination");
        var run = $".AlneRio-Archive/{Guid.NewGuid():D}/{RunName}";
        var mountPoint = Dir("destination", run, "mounted");
        File.WriteAllText(Path.Join(destination, run, "own.txt"), "own");
        // Runs "mount -t tmpfs tmpfs" on the mount point.
        Mount("tmpfs", mountPoint);
        try
        {
            File.WriteAllText(Path.Join(mountPoint, "theirs.txt"), "theirs");
            var report = new ArchiveManager(Reporting("live")).DeleteRuns([Run(run)], destination, new VolumeIdentity { VolumeUuid = "live" });

            Assert.Equal(string.Format(Strings.Archive_RefusedOtherDrive, "mounted"), Assert.Single(report.Refusals));
            Assert.Equal(1, report.FilesRemoved);
            Assert.True(File.Exists(Path.Join(mountPoint, "theirs.txt")));
        }
        finally { Mount("-l", mountPoint, "umount"); }
    }

    /// <summary>
    /// With "mount", the arguments become "-t", what, what, where; with any other program they are
    /// just what and where, which is how "umount -l" is built. Waits for the process and asserts a
    /// zero exit code.
    /// </summary>
    private static void Mount(string what, string where, string program = "mount")
    {
        using var process = Process.Start(program, program == "mount" ? ["-t", what, what, where] : [what, where]);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    // ---- volumes and endpoints

    [Fact]
    public void VolumeOfTmpIsRead()
    {
        // The volume read for /tmp is checked field by field against the mount table entry
        // containing /tmp.
        var info = RealFileSystem.Shared.VolumeInfo("/tmp");
        var mount = Mounts.Containing("/tmp")!;

        Assert.Equal(mount.MountPoint, info.Identity.MountPointPath);
        Assert.Equal(mount.FileSystemType, info.Identity.FileSystemName);
        Assert.Equal(mount.DeviceKey, info.VolumeKey);
        Assert.True(info.Identity.TotalCapacity >= info.AvailableBytes && info.AvailableBytes > 0);
        // VolumeIdentityOf is expected to return the same identity that VolumeInfo carries.
        Assert.Equal(info.Identity, RealFileSystem.Shared.VolumeIdentityOf("/tmp"));
    }

    [Theory]
    [InlineData("U-1", true)]
    [InlineData("U-2", false)]
    public void MovedMountPointIsRefoundOnlyOnTheRecordedVolume(string liveUuid, bool refound)
    {
        // stored lies under old-mount, which is never created; only new-mount/photos exists.
        var stored = Path.Join(_root, "old-mount", "photos");
        var moved = Dir("new-mount", "photos");
        // The mount list reports one volume, "u-1", mounted at new-mount, while the recorded and
        // first live UUID are "U-1"; the expected result for that row shows the match ignores
        // case.
        var locator = new FolderLocator(Reporting(liveUuid), () => [new MountedVolume("u-1", [Path.Join(_root, "new-mount")])]);

        // The recorded identity carries the UUID and the old mount point that stored was under.
        var located = locator.Locate(stored, new VolumeIdentity { VolumeUuid = "U-1", MountPointPath = Path.Join(_root, "old-mount") });

        // When re-found, the path is re-rooted onto new-mount with a true flag; otherwise the
        // stored path comes back unchanged with false.
        Assert.Equal(refound ? new LocatedFolder(moved, true) : new LocatedFolder(stored, false), located);
    }

    /// <summary>
    /// Paths are relative to the root, where a, a/b and drive exist; missing does not.
    /// drive/missing lies under the recorded mount point, which turns a missing destination into a
    /// not-mounted error instead of not-found.
    /// </summary>
    [Theory]
    [InlineData("a", "a", typeof(SyncError.SourceAndDestinationIdentical))]
    [InlineData("a", "a/b", typeof(SyncError.DestinationInsideSource))]
    [InlineData("a/b", "a", typeof(SyncError.SourceInsideDestination))]
    [InlineData("a", "missing", typeof(SyncError.EndpointNotFound))]
    [InlineData("a", "drive/missing", typeof(SyncError.VolumeNotMounted))]
    public void NestedIdenticalOrMissingEndpointsAreRefused(string source, string destination, Type error)
    {
        Dir("a", "b");
        Dir("drive");
        // Only the recorded mount point path is set, so no UUID check takes part in these cases.
        var recorded = new VolumeIdentity { MountPointPath = Path.Join(_root, "drive") };

        var thrown = Assert.Throws<SyncException>(() => new EndpointValidator(RealFileSystem.Shared).Validate(
            Path.Join(_root, source), Path.Join(_root, destination), null, recorded, SyncMode.Update));

        Assert.IsType(error, thrown.Error);
        Assert.NotEmpty(thrown.Error.Message);
    }

    /// <summary>
    /// Rows: matching UUIDs differing only in case pass; different UUIDs or different mount sources
    /// mismatch; a recorded UUID the live volume cannot report is unverifiable even when sources
    /// match, as is a live identity checked against nothing recorded.
    /// </summary>
    [Theory]
    [InlineData("u1", null, "U1", null, null)]
    [InlineData("u1", null, "u2", null, "mismatch")]
    [InlineData(null, "srv:/a", null, "srv:/a", null)]
    [InlineData(null, "srv:/a", null, "srv:/b", "mismatch")]
    [InlineData("u1", null, null, null, "unverifiable")]
    [InlineData("u1", "srv:/a", null, "srv:/a", "unverifiable")]
    [InlineData(null, null, "u1", "srv:/a", "unverifiable")]
    public void RecordedVolumeIsComparedWithTheLiveOne(string? recordedUuid, string? recordedSource, string? liveUuid, string? liveSource, string? expected)
    {
        var recorded = new VolumeIdentity { VolumeUuid = recordedUuid, MountSource = recordedSource };
        var validator = new EndpointValidator(Reporting(liveUuid, liveSource));

        // A local function so both branches run the identical validation; Dir simply returns the
        // existing folders on repeat calls.
        ValidatedEndpoints Validate() => validator.Validate(Dir("s"), Dir("d"), null, recorded, SyncMode.Update);

        if (expected == "mismatch")
        {
            // A mismatch is thrown rather than warned about, and it names the destination as the
            // endpoint concerned.
            var error = Assert.IsType<SyncError.VolumeIdentityMismatch>(Assert.Throws<SyncException>(Validate).Error);
            Assert.Equal(EndpointRole.Destination, error.Role);
            return;
        }
        // Otherwise validation succeeds, and exactly one unverifiable-volume warning is expected
        // when the identity cannot be checked, none when it matches.
        var warnings = Validate().Warnings.Where(w => w.Category == SyncWarning.WarningCategory.VolumeIdentityUnverifiable);
        Assert.Equal(expected == "unverifiable" ? 1 : 0, warnings.Count());
    }

    // ---- volume monitor

    [Fact]
    public void MonitorReportsMountsArrivingAndLeavingUntilStopped()
    {
        // The lambda captures this variable, so each reassignment changes what the next Poll sees.
        string[] present = ["/", "/media/usb"];
        // A long interval, so the test drives polling itself through Poll.
        var monitor = new PollingVolumeMonitor(TimeSpan.FromHours(1), () => present);
        var events = new List<string>();
        monitor.VolumeArrived += root => events.Add("+" + root);
        monitor.VolumeRemoved += root => events.Add("-" + root);

        // No event is expected for the volumes present when monitoring starts, nor from the first
        // Poll with the same list.
        monitor.Start();
        monitor.Poll();
        present = ["/", "/media/card", "/mnt/share"];
        // Against the previous list, /media/usb left and /media/card and /mnt/share arrived.
        monitor.Poll();
        present = ["/"];
        // Only "/" remains, so the card and the share are reported as removed.
        monitor.Poll();
        monitor.Stop();
        present = ["/", "/media/usb"];
        // After Stop, the return of /media/usb must raise no event.
        monitor.Poll();

        Assert.Equal(["-/media/usb", "+/media/card", "+/mnt/share", "-/media/card", "-/mnt/share"], events);
    }
}

/// <summary>
/// The collection takes the test class's name and switches off parallel runs for its members.
/// </summary>
[CollectionDefinition(nameof(CloudFolderTests), DisableParallelization = true)]
public sealed class CloudFolderCollection;

/// <summary>Changes XDG_CONFIG_HOME for the process, so it runs alone.</summary>
[Collection(nameof(CloudFolderTests))]
public sealed class CloudFolderTests
{
    /// <summary>
    /// Writes a sync client config whose Accounts section lists the cloud folder and whose General
    /// section lists the plain folder; only the former is expected to count as a cloud folder.
    /// </summary>
    [Fact]
    public async Task FolderInANextcloudConfigIsACloudFolderAndGetsNotes()
    {
        var root = Directory.CreateTempSubdirectory("alnerio-cloud-").FullName;
        // The variable is process-wide, so its old value is kept and put back in finally.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            // cloud is the client folder itself, the parent of Photos.
            var cloud = Directory.CreateDirectory(Path.Join(root, "Nextcloud", "Photos")).Parent!.FullName;
            var plain = Directory.CreateDirectory(Path.Join(root, "plain")).FullName;
            var config = Directory.CreateDirectory(Path.Join(root, "config", "Nextcloud")).FullName;
            // Local paths are written with a trailing slash and backslash-separated keys, as the
            // detection has to read them.
            File.WriteAllLines(Path.Join(config, "nextcloud.cfg"),
            [
                "[General]", $"0\\Folders\\2\\localPath={plain}/",
                "[Accounts]", "0\\url=https://cloud.example.org", "0\\dav_user=alice", $"0\\Folders\\1\\localPath={cloud}/",
            ]);
            // Points the config lookup at root/config, where the client's folder and file were
            // just written.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Join(root, "config"));

            // Asking about the Photos subfolder returns the enclosing root; the sync root id
            // combines the client name, the dav_user value and the url's host.
            var found = RealFileSystem.Shared.CloudFolder(Path.Join(cloud, "Photos"));
            Assert.Equal(("Nextcloud", "Nextcloud!alice@cloud.example.org", cloud), (found?.DisplayName, found?.SyncRootId, found?.RootPath));
            Assert.Null(RealFileSystem.Shared.CloudFolder(plain));

            var profile = new SyncProfile { Name = "Cloud", SourcePath = Path.Join(cloud, "Photos"), DestinationPath = plain, Mode = SyncMode.Update };
            var analysis = await new SyncCoordinator(stagingRoot: "").AnalyzeAsync(profile, null, _ => { }, CancellationToken.None);
            // A source inside the cloud folder yields exactly one cloud note; the plain
            // destination adds none.
            Assert.Equal(["cloud-source"], analysis.Plan.CloudNotes().Select(note => note.Id));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(root, recursive: true);
        }
    }
}
