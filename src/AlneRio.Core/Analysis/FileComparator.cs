using AlneRio.Core.Domain;

namespace AlneRio.Core.Analysis;

/// <summary>
/// Decides whether a destination item already holds what the source has: kind, link target, size and
/// modification time, with a tolerance where either volume keeps coarse times or a cloud folder is involved.
/// </summary>
public sealed record FileComparator(
    VolumeIdentity SourceVolume,
    VolumeIdentity DestinationVolume,
    bool InvolvesCloudFolder)
{
    /// <summary>How far apart two times may be and still count as equal on coarse or cloud storage: FAT's two seconds.</summary>
    public static readonly long CoarseToleranceTicks = 2 * FileTimestamp.TicksPerSecond;

    /// <summary>
    /// Two seconds when either volume lacks high-precision times or a cloud folder is involved,
    /// otherwise one microsecond.
    /// </summary>
    private long ToleranceTicks =>
        InvolvesCloudFolder
        || !SourceVolume.SupportsHighPrecisionTimestamps
        || !DestinationVolume.SupportsHighPrecisionTimestamps
            ? CoarseToleranceTicks
            : FileTimestamp.TicksPerMicrosecond;

    public Verdict Compare(FileSystemEntry source, FileSystemEntry destination)
    {
        // Checked first, so a file replaced by a link or a folder is always changed, whatever its
        // size.
        if (source.Kind != destination.Kind)
        {
            return new Verdict.Changed(new SyncActionReason.TypeChanged(destination.Kind, source.Kind));
        }

        if (source.Kind == EntryKind.SymbolicLink)
        {
            // Raw target text compared ordinally: two spellings of the same target count as
            // changed. Size and time of a link are ignored.
            return string.Equals(source.SymlinkTarget, destination.SymlinkTarget, StringComparison.Ordinal)
                ? new Verdict.Unchanged()
                : new Verdict.Changed(new SyncActionReason.SymlinkTargetChanged(destination.SymlinkTarget ?? "", source.SymlinkTarget ?? ""));
        }

        // Directories, packages and unsupported items of the same kind always count as unchanged.
        if (source.Kind != EntryKind.RegularFile)
        {
            return new Verdict.Unchanged();
        }

        // A size difference is decisive, whatever the times say.
        if (source.Size != destination.Size)
        {
            return new Verdict.Changed(new SyncActionReason.SizeDiffers(source.Size, destination.Size));
        }

        // The check is strict: with the two-second tolerance, times 1.9 s apart match but exactly
        // 2 s apart do not.
        if (source.ModificationTime.TicksApart(destination.ModificationTime) < ToleranceTicks)
        {
            return new Verdict.Unchanged();
        }

        // An older source still yields Changed, so the destination is replaced whichever side is
        // newer.
        return new Verdict.Changed(source.ModificationTime > destination.ModificationTime
            ? new SyncActionReason.SourceIsNewer(source.ModificationTime, destination.ModificationTime)
            : new SyncActionReason.TimestampsDifferAmbiguously(source.ModificationTime, destination.ModificationTime));
    }

    /// <summary>Whether the source item about to be copied is still the one analysis planned: same kind, size, time and file.</summary>
    public bool SourceIsUnchangedSinceAnalysis(FileSystemEntry planned, FileSystemEntry current) =>
        planned.Kind == current.Kind
        && planned.Size == current.Size
        && planned.ModificationTime == current.ModificationTime
        && (planned.FileId == 0 || current.FileId == 0 || (planned.FileId == current.FileId && planned.DeviceId == current.DeviceId));

    /// <summary>The comparison's answer.</summary>
    public abstract record Verdict
    {
        public bool IsUnchanged => this is Unchanged;

        public sealed record Unchanged : Verdict;

        public sealed record Changed(SyncActionReason Reason) : Verdict;
    }
}
