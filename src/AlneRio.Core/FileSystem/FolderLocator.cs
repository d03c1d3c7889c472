using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

/// <summary>The live path a stored one corresponds to, and whether it was re-derived.</summary>
/// <param name="Path">The contracted path to use — the stored one when nothing could be located.</param>
/// <param name="WasRefreshed">True when the volume's mount root had moved and the path was re-derived.</param>
public sealed record LocatedFolder(string Path, bool WasRefreshed);

/// <summary>
/// Finds where the volume a saved folder lives on is mounted <em>now</em>, when its mount point has moved, by
/// looking the recorded volume up in the list of mounted volumes and re-deriving the path below its new mount
/// point.
/// </summary>
/// <remarks>
/// <para>
/// A per-launch result, never persisted. Every decision is driven by <see cref="IFileSystem.VolumeInfo"/> and
/// the volume identity captured when a folder was added.
/// </para>
/// <para>
/// The mapping is suffix-based: the part of a stored path below the recorded mount point is assumed to have
/// survived the mount-point move, and every candidate is checked to be a directory on the recorded volume.
/// </para>
/// <para>
/// <b>A folder that cannot be located reports the stored path, unchanged, never a different path.</b>
/// That covers a stored path that is not below the recorded mount point, a volume
/// that is not mounted at all, and a mounted volume whose identity differs.
/// </para>
/// </remarks>
public sealed class FolderLocator
{
    private readonly IFileSystem _fileSystem;
    private readonly Func<IReadOnlyList<MountedVolume>> _mountedVolumes;

    /// <param name="fileSystem">The filesystem for directory, volume and path reads; the sandbox or the real one
    /// outside of tests.</param>
    /// <param name="mountedVolumes">
    /// The volumes mounted right now, each with a stable uuid when it has one — production
    /// <c>RealFileSystem.MountedVolumes</c>, the sandbox's entries in a test.
    /// </param>
    public FolderLocator(
        IFileSystem? fileSystem = null,
        Func<IReadOnlyList<MountedVolume>>? mountedVolumes = null)
    {
        // These default to the real filesystem and the live mount list, so production callers pass
        // nothing.
        _fileSystem = fileSystem ?? RealFileSystem.Shared;
        _mountedVolumes = mountedVolumes ?? RealFileSystem.MountedVolumes;
    }

    /// <summary>
    /// The live path <paramref name="storedPath"/> corresponds to, the stored one itself when the stored one
    /// still matches the captured identity, or when nothing could be found at all.
    /// </summary>
    /// <param name="storedPath">The persisted folder path.</param>
    /// <param name="recorded">The volume identity captured when the folder was added.</param>
    /// <returns>
    /// The path to use, and whether it was re-derived. <c>WasRefreshed</c> is false for a pass-through
    /// (nothing captured, or the stored path still on that volume) and for "not located" — the stored path
    /// returned unchanged — and true exactly when a mounted volume with the captured uuid holds the
    /// folder below one of its mount points.
    /// </returns>
    public LocatedFolder Locate(string storedPath, VolumeIdentity? recorded)
    {
        // Without a captured uuid there is nothing to match a volume by, so the stored path passes
        // through unchanged.
        var recordedUuid = recorded?.VolumeUuid;
        if (recordedUuid is null)
            return new(storedPath, WasRefreshed: false);

        // The directory exists and is on the volume it was on when it was added: the common case.
        if (IsOnVolume(storedPath, recordedUuid))
            return new(storedPath, WasRefreshed: false);

        // Locate the volume by its recorded uuid and re-derive the path below its current mount points.
        var relative = RelativeToOldRoot(storedPath, recorded.MountPointPath);
        // Null means no mount point was recorded or the stored path is not below it, and then the
        // suffix mapping cannot apply.
        if (relative is null)
            return new(storedPath, WasRefreshed: false);

        // Only the first volume with a matching uuid is searched. The comparison ignores letter
        // case, so uuids that differ only in case still match.
        var candidate = _mountedVolumes().FirstOrDefault(candidate => string.Equals(candidate.VolumeUuid, recordedUuid, StringComparison.OrdinalIgnoreCase));
        if (candidate is null)
            return new(storedPath, WasRefreshed: false);
        foreach (var mountPoint in candidate.MountPoints)
        {
            // An empty relative part means the folder was the mount point itself. Example:
            // /media/old/photos recorded under /media/old, now mounted at /media/new, gives
            // /media/new/photos.
            var rebuilt = relative.Length == 0 ? mountPoint : Path.Join(mountPoint, relative);
            // Re-deriving the stored path itself is not a refresh.
            if (PathRules.IsSame(rebuilt, storedPath))
                continue;
            // The candidate must also resolve onto the recorded volume, so another volume with the
            // same directory layout is never picked.
            if (_fileSystem.IsDirectory(rebuilt) && IsOnVolume(rebuilt, recordedUuid))
                return new(PathRules.Normalize(rebuilt), WasRefreshed: true);
        }
        return new(storedPath, WasRefreshed: false);
    }

    /// <summary>
    /// The volume identity of wherever <paramref name="folder"/> currently resolves — used when a folder is added, to record.
    /// </summary>
    public VolumeIdentity IdentityOf(string folder) =>
        _fileSystem.VolumeInfo(_fileSystem.CanonicalPath(folder)).Identity;

    /// <summary>Whether <paramref name="path"/> is an existing directory stored on the volume with <paramref name="volumeUuid"/> — false when a check throws.</summary>
    private bool IsOnVolume(string path, string volumeUuid)
    {
        try
        {
            if (!_fileSystem.IsDirectory(path))
                return false;
            // The path is canonicalized first, so a symlink is judged by the volume it resolves
            // onto.
            return string.Equals(_fileSystem.VolumeInfo(_fileSystem.CanonicalPath(path)).Identity.VolumeUuid, volumeUuid, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A vanished or unreadable path counts as not on the volume. That sends Locate on to
            // search the mount list rather than failing.
            return false;
        }
    }

    /// <summary>
    /// The part of <paramref name="storedPath"/> below <paramref name="recordedMountPoint"/>:
    /// <c>""</c> when the stored path <em>is</em> the mount point, <c>null</c> when no mount point was recorded
    /// or the stored path is not below it.
    /// </summary>
    private static string? RelativeToOldRoot(string storedPath, string? recordedMountPoint)
    {
        // A null or empty recorded mount point gives null, so Locate reports the stored path.
        if (recordedMountPoint is not { Length: > 0 } oldMountPoint)
            return null;
        return PathRules.RelativePart(storedPath, oldMountPoint);
    }
}
