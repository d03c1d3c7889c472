using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// What identifies the volume a folder lives on, recorded when the folder is chosen, so a disk swapped in
/// under the same name is refused or flagged rather than written to.
/// </summary>
public sealed record VolumeIdentity
{
    public string? VolumeUuid { get; init; }
    public string? MountSource { get; init; }
    public string? VolumeName { get; init; }
    public string? MountPointPath { get; init; }
    public string? FileSystemName { get; init; }
    public string? CloudSyncRootId { get; init; }
    public long? TotalCapacity { get; init; }
    public bool IsCaseSensitive { get; init; }
    public bool IsRemovable { get; init; }
    public bool IsNetwork { get; init; }
    public bool SupportsCloning { get; init; }
    public bool SupportsHighPrecisionTimestamps { get; init; }

    /// <summary>
    /// Whether <paramref name="live"/> is this recorded volume: the filesystem UUID decides, else the share
    /// or FUSE source; without either the answer is unverifiable.
    /// </summary>
    public MatchResult Compare(VolumeIdentity live)
    {
        // Decides only when both sides carry a UUID; the comparison ignores case, so "ABC" and
        // "abc" match.
        if (VolumeUuid is not null && live.VolumeUuid is not null)
        {
            return string.Equals(VolumeUuid, live.VolumeUuid, StringComparison.OrdinalIgnoreCase)
                ? new MatchResult.Match()
                : new MatchResult.Mismatch(string.Format(Strings.Volume_UuidDiffers, VolumeUuid, live.VolumeUuid));
        }

        // The source is compared only when no UUID was recorded. A recorded UUID with no live UUID
        // goes to Unverifiable, never to a source comparison. Unlike the UUID, the source compares
        // case-sensitively.
        if (VolumeUuid is null && MountSource is not null && live.MountSource is not null)
        {
            return string.Equals(MountSource, live.MountSource, StringComparison.Ordinal)
                ? new MatchResult.Match()
                : new MatchResult.Mismatch(string.Format(Strings.Volume_SourceDiffers, MountSource, live.MountSource));
        }

        // Two cases reach here. A recorded UUID the live volume cannot report names the live mount
        // point, or "/" when that is unknown. Anything else means nothing comparable was recorded.
        return new MatchResult.Unverifiable(VolumeUuid is not null
            ? string.Format(Strings.Volume_NoLiveUuid, live.MountPointPath ?? "/")
            : Strings.Volume_NothingRecorded);
    }

    /// <summary>The answer of <see cref="Compare"/>.</summary>
    public abstract record MatchResult
    {
        public sealed record Match : MatchResult;

        public sealed record Mismatch(string Reason) : MatchResult;

        public sealed record Unverifiable(string Reason) : MatchResult;
    }
}

/// <summary>The volume a path lives on, as read now.</summary>
/// <param name="VolumeKey">The device as "major:minor".</param>
public sealed record VolumeInfo(VolumeIdentity Identity, long AvailableBytes, string VolumeKey);
