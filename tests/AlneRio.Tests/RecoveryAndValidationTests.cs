/*
 * Exercises leftover-partial-file recovery and storage validation against real files in a per-test
 * temporary folder. Recovery tests build leftovers with the same naming the copy engine uses and
 * backdate them. They call Discover to classify them, then pass chosen records to RemovePartials
 * and check which files survive and what the report and log say. One test changes a listed file
 * between discovery and removal, to show that removal checks the disk again. Validation tests run
 * StorageValidator on folders under the root and check the measurements, refusals and that nothing
 * is left behind, including after cancellation.
 */
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;
using AlneRio.Core.Validation;

namespace AlneRio.Tests;

public sealed class RecoveryAndValidationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty root, and
    /// Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-recovery-").FullName;
    private static readonly Guid ActiveRun = Guid.NewGuid();
    /// <summary>
    /// Static, so the run tag is the same for every test in the class; tests pass it as the active
    /// run, so records carrying it count as Active.
    /// </summary>
    private static readonly string ActiveTag = PartialFileNaming.RunTag(ActiveRun);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A leftover as the copy engine names it, beside its destination file.</summary>
    private string Partial(string folder, string name, Guid? run, string content, TimeSpan age)
    {
        Directory.CreateDirectory(Path.Join(_root, folder));
        var path = Path.Join(_root, folder, PartialFileNaming.MakeName(name, run));
        File.WriteAllText(path, content);
        // Backdating the write time lets a test choose the age-based classification, whenever the
        // file was actually written.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    /// <summary>
    /// The tests expect two days to classify as old and zero age as recent.
    /// </summary>
    private static readonly TimeSpan Old = TimeSpan.FromDays(2);

    [Fact]
    public void LeftoversAreClassifiedAndOnlyOldOrphansRemoved()
    {
        var active = Partial("photos", "a.jpg", ActiveRun, "active", Old);
        var recent = Partial("photos", "b.jpg", Guid.NewGuid(), "recent", TimeSpan.Zero);
        var old = Partial("photos/2020", "c.jpg", Guid.NewGuid(), "old orphan", Old);
        // A plain file without the partial marker; the three-record assertion below expects
        // Discover to skip it.
        File.WriteAllText(Path.Join(_root, "photos", "d.jpg"), "a user's file");
        var recovery = new PartialFileRecovery(RealFileSystem.Shared);

        var records = recovery.Discover(_root, ActiveTag);

        // Ordering by classification puts Active, RecentOrphan, OldOrphan in that order, matching
        // the expected list without relying on the order Discover returns.
        Assert.Equal([(active, PartialFileClassification.Active), (recent, PartialFileClassification.RecentOrphan), (old, PartialFileClassification.OldOrphan)],
                     records.Select(r => (r.RelativePath.ToFullPath(_root), r.Classification)).OrderBy(r => r.Classification));
        Assert.Equal("c.jpg", records.Single(r => r.Classification == PartialFileClassification.OldOrphan).IntendedName);
        var summary = new PartialFileSummary(records);
        // Traced sizes: "active" 6 + "recent" 6 + "old orphan" 10 = 22 bytes over 3 leftovers, of
        // which only the old orphan, 10 bytes, is reclaimable.
        Assert.Equal(string.Format(Strings.Recovery_HeadlineReclaimable, 3, ByteFormatter.Format(22), 1, ByteFormatter.Format(10)), summary.Headline);

        // The active record is passed on purpose: with ActiveTag given, removal must refuse it,
        // giving 1 removed, 1 refused and 10 bytes reclaimed.
        var report = recovery.RemovePartials([.. summary.OldOrphans, records.Single(r => r.Classification == PartialFileClassification.Active)], _root, ActiveTag);

        Assert.Equal((1, 1, 10L), (report.RemovedCount, report.RefusedCount, report.BytesReclaimed));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(active) && File.Exists(recent));
        var log = report.RenderLog();
        Assert.StartsWith(Strings.Recovery_LogTitle, log);
        // The log names each file by its path relative to the root with forward slashes, nested
        // folder included.
        Assert.Contains($"[{Strings.Recovery_LogRemoved}] photos/2020/{Path.GetFileName(old)}", log);
        // Only the tail of the active entry is checked, so its bracketed status text is left open.
        Assert.Contains($"] photos/{Path.GetFileName(active)}", log);
    }

    [Fact]
    public void OnlyPlainFilesWithTheMarkerAreOffered()
    {
        // Old and without a run tag, this one is expected as an OldOrphan whose RunTag is null.
        var untagged = Partial("docs", "old.odt", null, "older build", Old);   // the form without a run tag
        var run = Guid.NewGuid();
        // A directory carrying a partial name; it must be listed as InvalidOrAmbiguous with its
        // tag, and never removed.
        var folder = Directory.CreateDirectory(Path.Join(_root, "docs", PartialFileNaming.MakeName("dir", run))).FullName;
        // Inside lost+found; the two-record assertion expects Discover to leave it out entirely.
        Partial("lost+found", "x.bin", Guid.NewGuid(), "system folder", Old);
        var recovery = new PartialFileRecovery(RealFileSystem.Shared);

        // No active tag is passed, so no record can be Active.
        var records = recovery.Discover(_root).OrderBy(r => r.Classification).ToList();

        Assert.Equal([(untagged, PartialFileClassification.OldOrphan, (string?)null), (folder, PartialFileClassification.InvalidOrAmbiguous, PartialFileNaming.RunTag(run))],
                     records.Select(r => (r.RelativePath.ToFullPath(_root), r.Classification, r.RunTag)));
        // Entries are expected in the order the records are given: the untagged orphan is removed
        // and the folder is refused.
        Assert.Equal([true, false], recovery.RemovePartials(records, _root, null).Entries.Select(e => e.Removed));
        Assert.True(Directory.Exists(folder));
    }

    [Theory]
    [InlineData("replaced")]
    [InlineData("grown")]
    [InlineData("gone")]
    public void RemovalRechecksTheFileItListed(string change)
    {
        var path = Partial("music", "song.flac", Guid.NewGuid(), "stale", Old);
        var recovery = new PartialFileRecovery(RealFileSystem.Shared);
        // The record is captured before the file changes, so removal starts from stale facts and
        // must check the disk again.
        var listed = Assert.Single(recovery.Discover(_root));
        // Kept so the grown and replaced cases can restore the same age, leaving size or file
        // identity as the only difference.
        var stamp = File.GetLastWriteTimeUtc(path);
        if (change == "gone")
        {
            File.Delete(path);
        }
        else if (change == "grown")
        {
            File.AppendAllText(path, " and more");   // the same file, still as old
            File.SetLastWriteTimeUtc(path, stamp);
        }
        else
        {
            // "fresh" and "stale" are both 5 bytes, so size and write time match and only the file
            // itself differs.
            File.WriteAllText(path + ".new", "fresh");   // another file of the same size and age, moved over it
            File.SetLastWriteTimeUtc(path + ".new", stamp);
            File.Move(path + ".new", path, overwrite: true);
        }

        var entry = Assert.Single(recovery.RemovePartials([listed], _root, activeRunTag: null).Entries);

        Assert.False(entry.Removed);
        // A grown file and a replaced file both report the replaced reason; only a missing file
        // reports gone.
        Assert.Equal(change == "gone" ? Strings.Recovery_ReasonGone : Strings.Recovery_ReasonReplaced, entry.Reason);
        Assert.Equal(change != "gone", File.Exists(path));
    }

    [Fact]
    public void StorageValidationMeasuresEachWorkloadAndModeAndCleansUp()
    {
        var source = Directory.CreateDirectory(Path.Join(_root, "source")).FullName;
        var destination = Directory.CreateDirectory(Path.Join(_root, "destination")).FullName;
        // Two workloads times two durability modes with 1 MiB of data; both folders sit under the
        // same root.
        var configuration = new ValidationConfiguration(source, destination,
            [ValidationWorkload.SeveralMediumFiles, ValidationWorkload.SymbolicLinks], [DurabilityMode.Fast, DurabilityMode.Durable], 1024 * 1024);
        var validator = new StorageValidator();

        var preflight = validator.Prepare(configuration);
        Assert.Equal(configuration.DestinationScratchPath, preflight.DestinationScratchPath);
        // The two folders share a drive, so the preflight is expected to warn about it.
        Assert.Contains(Strings.Validation_WarnSameDrive, preflight.Warnings);
        var report = validator.Run(configuration);

        Assert.Empty(report.Warnings);
        // Two workloads times two modes gives four measurements.
        Assert.Equal(4, report.Measurements.Count);
        Assert.All(report.Measurements, m => Assert.True(m.FileCount >= 4 && m.ChecksumsMatched == true, m.Id));
        // Traced: 1,048,576 / 10 is 104,857 by integer division, so ten medium files total
        // 1,048,570 bytes.
        Assert.Equal(10 * (1024 * 1024 / 10), report.Measurements.First(m => m.Workload == ValidationWorkload.SeveralMediumFiles).TotalBytes);
        Assert.True(report.CleanupSucceeded);
        // Cleanup is checked three ways: the flag, no partial files found, and both chosen folders
        // left empty.
        Assert.Equal(0, report.PartialFilesFound);
        Assert.Empty(Directory.GetFileSystemEntries(source));
        Assert.Empty(Directory.GetFileSystemEntries(destination));
        var text = report.RenderText();
        foreach (var m in report.Measurements)
        {
            Assert.Contains(m.Workload.DisplayName(), text);
            Assert.Contains(m.DurabilityMode.DisplayName(), text);
        }
        // Formatting with an empty argument leaves only the label text, so this checks just that
        // the flush-latency line is present.
        Assert.Contains(string.Format(Strings.Validation_FlushLatency, ""), text);
    }

    [Fact]
    public void ValidationNeverWritesIntoAFolderThatIsAlreadyThere()
    {
        var source = Directory.CreateDirectory(Path.Join(_root, "source")).FullName;
        // _root is the destination, so the scratch folder the validator would use is created first
        // and holds a user's file.
        var configuration = new ValidationConfiguration(source, _root, [ValidationWorkload.OneLargeFile], [DurabilityMode.Fast], 4096);
        File.WriteAllText(Path.Join(Directory.CreateDirectory(configuration.DestinationScratchPath).FullName, "mine.txt"), "the user's");

        // Run must fail with an I/O error rather than write into or clear the existing folder.
        Assert.ThrowsAny<IOException>(() => new StorageValidator().Run(configuration));

        Assert.Empty(Directory.GetFileSystemEntries(source));
        // The user's file keeps its content.
        Assert.Equal("the user's", File.ReadAllText(Path.Join(configuration.DestinationScratchPath, "mine.txt")));
    }

    [Fact]
    public void CancelledValidationStopsAndCleansUp()
    {
        var source = Directory.CreateDirectory(Path.Join(_root, "source")).FullName;
        // The source doubles as the destination, and the workloads are left at their defaults.
        var configuration = new ValidationConfiguration(source, source, durabilityModes: [DurabilityMode.Maximum], dataSizeBytes: 4096);

        // The token is cancelled before Run starts, so no workload is measured, yet cleanup must
        // still run and succeed.
        var report = new StorageValidator().Run(configuration, cancellationToken: new CancellationToken(canceled: true));

        Assert.True(report.WasCancelled && report.CleanupSucceeded);
        Assert.Empty(report.Measurements);
        Assert.Empty(Directory.GetFileSystemEntries(source));
        Assert.Contains(Strings.Validation_Cancelled, report.RenderText());
    }
}
