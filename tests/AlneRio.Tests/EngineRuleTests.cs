/*
 * Tests the rules the analysis applies to single entries: the exclusion engine's matching by rule
 * kind, case, enabled flag, hidden-file policy and built-in folder names; FileComparator's checks
 * of size, kind and link target before time, with a time tolerance set by volume precision and
 * cloud involvement; detection of a source changed since analysis; rate figures in progress and
 * ETA; and error messages built from the string table. Entries come from one builder with fixed
 * defaults, so each case changes only what it tests.
 */
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.Metrics;

namespace AlneRio.Tests;

public sealed class EngineRuleTests
{
    /// <summary>
    /// The default modification time of every built entry, so two entries differ in time only when
    /// a test says so.
    /// </summary>
    private static readonly FileTimestamp Noon = FileTimestamp.FromDateTime(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc));

    /// <summary>
    /// Defaults to a 10-byte regular file with id 7 at Noon; the Hidden attribute is set whenever
    /// the last path component starts with a dot.
    /// </summary>
    private static FileSystemEntry Entry(string path, EntryKind kind = EntryKind.RegularFile, long size = 10,
        FileTimestamp? time = null, string? target = null, ulong fileId = 7) => new()
    {
        RelativePath = RelativePath.ParseOrThrow(path),
        Kind = kind,
        Size = size,
        ModificationTime = time ?? Noon,
        SymlinkTarget = target,
        FileId = fileId,
        Attributes = path.Split('/')[^1].StartsWith('.') ? FileAttributes.Hidden : FileAttributes.Normal,
    };

    [Theory]
    [InlineData(ExclusionRule.RuleKind.Glob, "**/.fuse_hidden*", ".fuse_hidden01", false, true)]
    [InlineData(ExclusionRule.RuleKind.Glob, "**/.fuse_hidden*", "a/b/.fuse_hidden01", false, true)]
    [InlineData(ExclusionRule.RuleKind.Glob, "*.cache", "deep/down/x.cache", false, true)]
    [InlineData(ExclusionRule.RuleKind.Glob, "build/*.o", "build/sub/x.o", false, false)]
    [InlineData(ExclusionRule.RuleKind.FolderName, "node_modules", "app/node_modules", true, true)]
    [InlineData(ExclusionRule.RuleKind.FolderName, "node_modules", "app/node_modules", false, false)]
    [InlineData(ExclusionRule.RuleKind.FileName, "Thumbs.db", "pics/thumbs.DB", false, true)]
    [InlineData(ExclusionRule.RuleKind.FileExtension, ".tmp", "x.TMP", false, true)]
    [InlineData(ExclusionRule.RuleKind.ExactRelativePath, "/Photos/Raw/", "Photos/Raw", true, true)]
    [InlineData(ExclusionRule.RuleKind.ExactRelativePath, "Photos/Raw", "Photos/Raw2", true, false)]
    [InlineData((ExclusionRule.RuleKind)99, "x", "x", false, false)]
    public void ExclusionRulesMatchTheirKindOfPath(ExclusionRule.RuleKind kind, string value, string path, bool isDirectory, bool excluded)
    {
        // Hidden files are included, so a dotted name like .fuse_hidden01 is excluded only by the
        // rule, never by the hidden policy.
        var engine = new ExclusionEngine([new ExclusionRule(kind, value)], HiddenFilePolicy.Include);

        var reason = engine.Exclusion(Entry(path, isDirectory ? EntryKind.Directory : EntryKind.RegularFile));

        // Only a matched-rule reason counts; a hidden or system-folder reason would fail the true
        // rows.
        Assert.Equal(excluded, reason is SyncActionReason.MatchedExclusionRule);
    }

    [Fact]
    public void RulesHonourCaseAndBeingDisabled()
    {
        // Case-sensitive: only the exact spelling is excluded. The disabled rule would otherwise
        // exclude "a".
        var caseSensitive = new ExclusionEngine([new ExclusionRule(ExclusionRule.RuleKind.FileName, "Thumbs.db", caseSensitive: true)], HiddenFilePolicy.Include);
        var disabled = new ExclusionEngine([new ExclusionRule(ExclusionRule.RuleKind.FileName, "a", isEnabled: false)], HiddenFilePolicy.Include);

        Assert.Null(caseSensitive.Exclusion(Entry("thumbs.db")));
        Assert.NotNull(caseSensitive.Exclusion(Entry("Thumbs.db")));
        Assert.Null(disabled.Exclusion(Entry("a")));
    }

    [Fact]
    public void HiddenItemsAndBuiltInFoldersAreLeftOut()
    {
        var include = new ExclusionEngine([], HiddenFilePolicy.Include);
        var exclude = new ExclusionEngine([], HiddenFilePolicy.Exclude);

        Assert.Null(include.Exclusion(Entry(".profile")));
        Assert.IsType<SyncActionReason.HiddenFileSkipped>(exclude.Exclusion(Entry(".profile")));
        Assert.Null(exclude.Exclusion(Entry("visible")));
        // The archive folder and lost+found are left out even with no rules and hidden items
        // included.
        Assert.IsType<SyncActionReason.SystemFolder>(include.Exclusion(Entry(".AlneRio-Archive", EntryKind.Directory)));
        Assert.IsType<SyncActionReason.SystemFolder>(include.Exclusion(Entry("lost+found", EntryKind.Directory)));
        // Any component counts, so a path anywhere under the archive folder, or one ending in a
        // partial-file name, is flagged.
        Assert.True(ExclusionEngine.ContainsBuiltInComponent(RelativePath.ParseOrThrow(".AlneRio-Archive/x/y")));
        Assert.True(ExclusionEngine.ContainsBuiltInComponent(RelativePath.ParseOrThrow(
            "a/" + Core.Recovery.PartialFileNaming.MakeName("b.txt", Guid.NewGuid()))));
        Assert.False(ExclusionEngine.ContainsBuiltInComponent(RelativePath.ParseOrThrow("a/b.txt")));
    }

    /// <summary>
    /// Both endpoints share one identity where only timestamp precision is set; cloud marks whether
    /// a cloud folder is involved.
    /// </summary>
    private static FileComparator Comparator(bool precise, bool cloud = false)
    {
        var volume = new VolumeIdentity { SupportsHighPrecisionTimestamps = precise };
        return new FileComparator(volume, volume, InvolvesCloudFolder: cloud);
    }

    /// <summary>
    /// Precise volume: half a second ahead is newer. Imprecise, or precise with a cloud folder: 1.5
    /// seconds is within tolerance. Three seconds ahead is newer; three seconds behind is
    /// ambiguous, not a reason to copy.
    /// </summary>
    [Theory]
    [InlineData(true, false, 0.5, typeof(SyncActionReason.SourceIsNewer))]
    [InlineData(false, false, 1.5, null)]
    [InlineData(true, true, 1.5, null)]
    [InlineData(false, false, 3, typeof(SyncActionReason.SourceIsNewer))]
    [InlineData(false, false, -3, typeof(SyncActionReason.TimestampsDifferAmbiguously))]
    public void TimesAreComparedWithTheVolumesTolerance(bool precise, bool cloud, double sourceAheadSeconds, Type? reason)
    {
        // The offset is turned into ticks; the cast truncates, so 0.5 seconds is exactly half of
        // TicksPerSecond.
        var source = Entry("f", time: new FileTimestamp(Noon.Ticks + (long)(sourceAheadSeconds * FileTimestamp.TicksPerSecond)));

        var verdict = Comparator(precise, cloud).Compare(source, Entry("f"));

        // Null when the verdict is not Changed, which the within-tolerance rows expect.
        Assert.Equal(reason, (verdict as FileComparator.Verdict.Changed)?.Reason.GetType());
    }

    /// <summary>
    /// Each pair differs in one way with equal times, so a reported reason proves that check ran;
    /// the type reason lists the destination's kind before the source's.
    /// </summary>
    [Fact]
    public void SizeKindAndLinkTargetDecideBeforeTime()
    {
        var comparator = Comparator(precise: true);

        Assert.Equal(new SyncActionReason.SizeDiffers(11, 10),
            Assert.IsType<FileComparator.Verdict.Changed>(comparator.Compare(Entry("f", size: 11), Entry("f"))).Reason);
        Assert.Equal(new SyncActionReason.TypeChanged(EntryKind.Directory, EntryKind.RegularFile),
            Assert.IsType<FileComparator.Verdict.Changed>(comparator.Compare(Entry("f"), Entry("f", EntryKind.Directory))).Reason);
        Assert.IsType<SyncActionReason.SymlinkTargetChanged>(Assert.IsType<FileComparator.Verdict.Changed>(
            comparator.Compare(Entry("l", EntryKind.SymbolicLink, target: "a"), Entry("l", EntryKind.SymbolicLink, target: "b"))).Reason);
        Assert.True(comparator.Compare(Entry("l", EntryKind.SymbolicLink, target: "a"), Entry("l", EntryKind.SymbolicLink, target: "a")).IsUnchanged);
    }

    [Fact]
    public void ASourceReplacedOrRewrittenSinceAnalysisIsNoticed()
    {
        // Even with an imprecise volume a one-tick time change counts, as do a size change and a
        // new file id from a replaced file.
        var comparator = Comparator(precise: false);

        Assert.True(comparator.SourceIsUnchangedSinceAnalysis(Entry("f"), Entry("f")));
        Assert.False(comparator.SourceIsUnchangedSinceAnalysis(Entry("f"), Entry("f", size: 9)));
        Assert.False(comparator.SourceIsUnchangedSinceAnalysis(Entry("f"), Entry("f", time: new FileTimestamp(Noon.Ticks + 1))));
        Assert.False(comparator.SourceIsUnchangedSinceAnalysis(Entry("f"), Entry("f", fileId: 8)));
    }

    [Fact]
    public void RatesStayTrueWhenAFileFailsOrFilesFinishSlowly()
    {
        // A test clock so the rates depend only on the explicit Advance calls.
        var clock = new TestClock();
        var progress = new ProgressAggregator(clock);
        progress.Begin(200, 2, SyncPhase.Copying);
        progress.FileStarted("a", 100, "");
        clock.Advance(1);
        progress.BytesCopied("a", 100);
        clock.Advance(1);
        // The file fails after 100 bytes in one second; no instantaneous rate is reported once it
        // is gone.
        progress.FileFinished("a", succeeded: false);
        Assert.Equal(0, progress.CurrentSnapshot().InstantaneousBytesPerSecond);

        var eta = new ETACalculator();
        var state = new ETACalculator.State();
        eta.Ingest(state, 0, 1, 1, 1);
        eta.Ingest(state, 0, 0, 1, 2);
        // Two samples are fed in and the smoothed files-per-second figure is expected to be 0.85
        // to six decimal places.
        Assert.Equal(0.85, state.SmoothedFilesPerSecond, 6);
    }

    /// <summary>
    /// Each error is paired with text its message must contain: the path, the required size shown
    /// as "4.00 KB", the system error, and the role word when no mount path is given.
    /// </summary>
    public static TheoryData<SyncError, string> Errors => new()
    {
        { new SyncError.EndpointNotFound(EndpointRole.Destination, "/mnt/backup"), "/mnt/backup" },
        { new SyncError.InsufficientDestinationSpace(4096, 1024), "4.00 KB" },
        { new SyncError.CopyFailed(RelativePath.ParseOrThrow("a/b.txt"), 5, "Input/output error"), "Input/output error" },
        { new SyncError.VolumeNotMounted(EndpointRole.Source, null), "source" },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void ErrorMessagesComeFromTheStringTableWithTheirDetails(SyncError error, string detail)
    {
        // The detail is present, no unfilled "{" placeholder remains, and the exception carries
        // the same message.
        Assert.Contains(detail, error.Message);
        Assert.DoesNotContain("{", error.Message);
        Assert.Equal(error.Message, error.ToException().Message);
    }
}
