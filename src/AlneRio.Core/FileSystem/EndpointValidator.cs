using System;
using System.Linq;
using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

/// <summary>
/// Validates a <b>saved</b> pair whose mount can be absent at launch.
/// </summary>
public sealed class EndpointValidator
{
    private readonly IFileSystem _fileSystem;

    public EndpointValidator(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <exception cref="SyncException">
    /// One of the port's <see cref="SyncError"/> values, with the same
    /// meaning it has when raised by any other port method.
    /// </exception>
    public ValidatedEndpoints Validate(
        string sourcePath,
        string destinationPath,
        VolumeIdentity? expectedSourceVolume,
        VolumeIdentity? expectedDestinationVolume,
        SyncMode mode,
        long requiredDestinationBytes = 0)
    {
        // Non-fatal findings are collected here and returned with the result. Every fatal finding
        // throws instead.
        var warnings = new System.Collections.Generic.List<SyncWarning>();

        // The source is checked before the destination, so when both are missing the source is the
        // one reported.
        RequireFolder(sourcePath, EndpointRole.Source, expectedSourceVolume);
        RequireFolder(destinationPath, EndpointRole.Destination, expectedDestinationVolume);

        if (_fileSystem.IsReadable(sourcePath) == false)
            throw new SyncError.SourceNotReadable(sourcePath).ToException();

        if (_fileSystem.IsWritable(destinationPath) == false)
            throw new SyncError.DestinationNotWritable(destinationPath).ToException();

        // Read access is checked separately: a destination that accepts
        // writes but cannot be read back is still refused, because
        // verification is part of what this application does. The check
        // argument is a path that exists, since an access check on a
        // missing path always reports refusal.
        if (_fileSystem.IsReadable(destinationPath) == false)
            throw new SyncError.DestinationNotWritable(destinationPath).ToException();

        var canonicalSource = Canonical(sourcePath, () => new SyncError.SourceNotReadable(sourcePath));
        var canonicalDestination = Canonical(destinationPath, () => new SyncError.DestinationNotWritable(destinationPath));

        // Canonical paths are compared here. The same strings are passed as both the compared
        // values and the values reported in the error.
        CheckNesting(canonicalSource, canonicalDestination, canonicalSource, canonicalDestination);
        CheckNestingByIdentity(canonicalSource, canonicalDestination);

        // Volume identity is checked before capacity. A destination
        // selected by volume name alone could have been swapped for a
        // different volume carrying the same name, and a capacity figure
        // read from the wrong volume would attest to nothing about the
        // real destination.
        var sourceVolume = Volume(canonicalSource, EndpointRole.Source, expectedSourceVolume);
        var destinationVolume = Volume(canonicalDestination, EndpointRole.Destination, expectedDestinationVolume);

        CheckIdentity(expectedSourceVolume, sourceVolume, EndpointRole.Source, warnings);
        CheckIdentity(expectedDestinationVolume, destinationVolume, EndpointRole.Destination, warnings);

        // Zero or a negative requirement disables the capacity check.
        if (requiredDestinationBytes > 0 && destinationVolume.AvailableBytes < requiredDestinationBytes)
        {
            throw new SyncError.InsufficientDestinationSpace(
                requiredDestinationBytes,
                destinationVolume.AvailableBytes).ToException();
        }

        // Volume keys are compared by ordinal comparison, so keys differing only in case count as
        // different volumes.
        var sameVolume = string.Equals(
            sourceVolume.VolumeKey,
            destinationVolume.VolumeKey,
            System.StringComparison.Ordinal);

        if (sameVolume && mode == SyncMode.Mirror)
        {
            // Legal, but deserves a warning.
            warnings.Add(new SyncWarning
            {
                Category = SyncWarning.WarningCategory.Other,
                Message = AlneRio.Core.Resources.Strings.Validator_SameVolumeMirror,
            });
        }

        // Both the caller's paths and their canonical forms are returned.
        return new ValidatedEndpoints(
            sourcePath,
            destinationPath,
            canonicalSource,
            canonicalDestination,
            sourceVolume,
            destinationVolume,
            sameVolume,
            warnings);
    }

    /// <summary>
    /// True when <paramref name="candidate"/> equals <paramref name="container"/>
    /// or lies beneath it, on a boundary. Boundary-safe: destination
    /// <c>/Backup2</c> is not inside source <c>/Backup</c>.
    /// </summary>
    public static bool IsInside(string candidate, string container) => PathRules.IsInside(candidate, container);

    // ---------------------------------------------------------------- checks

    private void RequireFolder(string path, EndpointRole role, VolumeIdentity? expected)
    {
        if (_fileSystem.Exists(path) == false)
        {
            // A path on an offline removable volume is reported as what
            // actually happened rather than as a misspelling. The check
            // consults the mount table rather than inspecting the path: a
            // mount point is the same ordinary directory whether or not a
            // filesystem is mounted over it.
            var mountPoint = expected?.MountPointPath;
            // A one-character mount point such as "/" is ignored, since every absolute path lies
            // inside it and the offline-volume report would never be reached for the right reason.
            if (mountPoint is not null && mountPoint.Length > 1
                && PathRules.IsInside(path, mountPoint) && IsMounted(mountPoint) == false)
            {
                throw new SyncError.VolumeNotMounted(role, expected!.VolumeName).ToException();
            }

            throw new SyncError.EndpointNotFound(role, path).ToException();
        }

        if (_fileSystem.IsDirectory(path) == false)
            throw new SyncError.EndpointNotADirectory(role, path).ToException();
    }

    private bool IsMounted(string mountPoint)
    {
        // A mount point directory that no longer exists cannot have anything mounted over it.
        if (_fileSystem.Exists(mountPoint) == false) return false;

        var mounts = Mounts.All();
        // An empty mount table counts as mounted, so when no mounts are listed the caller reports
        // the path as not found rather than the volume as offline.
        return mounts.Count == 0 || mounts.Any(mount => PathRules.IsSame(mount.MountPoint, mountPoint));
    }

    private static void CheckNesting(string source, string destination, string canonicalSource, string canonicalDestination)
    {
        if (PathRules.IsSame(source, destination))
            throw new SyncError.SourceAndDestinationIdentical(canonicalSource).ToException();

        if (PathRules.IsInside(destination, source))
            throw new SyncError.DestinationInsideSource(canonicalSource, canonicalDestination).ToException();

        if (PathRules.IsInside(source, destination))
            throw new SyncError.SourceInsideDestination(canonicalSource, canonicalDestination).ToException();
    }

    /// <summary>
    /// The textual check sees only the paths' spelling. When the source
    /// is a link to an ancestor of the destination, the two spell paths
    /// that do not nest even though they name the same items. Refuse by
    /// item identity as well, but only where both identities resolve.
    /// </summary>
    private void CheckNestingByIdentity(string canonicalSource, string canonicalDestination)
    {
        var sourceItem = IdentityOf(canonicalSource);
        if (sourceItem is null) return;
        var destinationItem = IdentityOf(canonicalDestination);
        if (destinationItem is null) return;

        // Resolved final paths can nest where the canonical spellings do not. The errors still
        // carry the canonical paths so messages match the textual check.
        CheckNesting(sourceItem.FinalPath, destinationItem.FinalPath, canonicalSource, canonicalDestination);

        // Resolve every ancestor's identity and look for a shared item.
        // An endpoint that reappears among its own ancestors is aliased,
        // and no nesting conclusion is drawn from it.
        var sourceAbove = IdentitiesAbove(canonicalSource);
        var destinationAbove = IdentitiesAbove(canonicalDestination);

        // If either endpoint's identity reappears among its own ancestors, identity comparisons
        // would report nesting for every pair, so the identity checks stop here and only the
        // textual result stands.
        var aliased = sourceAbove.Any(sourceItem.IsSameItemAs)
            || destinationAbove.Any(destinationItem.IsSameItemAs);
        if (aliased) return;

        if (sourceItem.IsSameItemAs(destinationItem))
            throw new SyncError.SourceAndDestinationIdentical(canonicalSource).ToException();

        if (destinationAbove.Any(sourceItem.IsSameItemAs))
            throw new SyncError.DestinationInsideSource(canonicalSource, canonicalDestination).ToException();

        if (sourceAbove.Any(destinationItem.IsSameItemAs))
            throw new SyncError.SourceInsideDestination(canonicalSource, canonicalDestination).ToException();
    }

    private System.Collections.Generic.List<ItemIdentity> IdentitiesAbove(string path)
    {
        var identities = new System.Collections.Generic.List<ItemIdentity>();
        // The loop ends once GetDirectoryName returns null or empty at the root. The endpoint
        // itself is never included, only its ancestors.
        for (var directory = System.IO.Path.GetDirectoryName(path);
            string.IsNullOrEmpty(directory) == false;
            directory = System.IO.Path.GetDirectoryName(directory))
        {
            // A component that does not resolve is skipped: nothing can
            // alias through an entry that does not resolve.
            var identity = IdentityOf(directory);
            if (identity is not null) identities.Add(identity);
        }
        return identities;
    }

    private ItemIdentity? IdentityOf(string path)
    {
        try
        {
            return _fileSystem.Identity(path);
        }
        catch (Exception error) when (IsFileSystemFailure(error))
        {
            // A null identity makes the identity nesting check skip itself rather than fail
            // validation.
            return null;
        }
    }

    private string Canonical(string path, System.Func<SyncError> failure)
    {
        try
        {
            return _fileSystem.CanonicalPath(path);
        }
        catch (Exception error) when (IsFileSystemFailure(error))
        {
            // The failure is built only on error, so each endpoint reports its own role-specific
            // error instead of the raw exception.
            throw failure().ToException();
        }
    }

    private VolumeInfo Volume(string canonicalPath, EndpointRole role, VolumeIdentity? expected)
    {
        try
        {
            return _fileSystem.VolumeInfo(canonicalPath);
        }
        catch (Exception error) when (IsFileSystemFailure(error))
        {
            // The volume name is null when no saved identity was supplied.
            throw new SyncError.VolumeNotMounted(role, expected?.VolumeName).ToException();
        }
    }

    private static void CheckIdentity(
        VolumeIdentity? expected,
        VolumeInfo live,
        EndpointRole role,
        System.Collections.Generic.List<SyncWarning> warnings)
    {
        // Without a saved identity there is nothing to compare, so neither an error nor a warning
        // is produced.
        if (expected is null) return;

        // A match result other than Mismatch or Unverifiable adds nothing.
        switch (expected.Compare(live.Identity))
        {
            case VolumeIdentity.MatchResult.Mismatch mismatch:
                throw new SyncError.VolumeIdentityMismatch(role, mismatch.Reason).ToException();

            case VolumeIdentity.MatchResult.Unverifiable unverifiable:
                warnings.Add(new SyncWarning
                {
                    Category = SyncWarning.WarningCategory.VolumeIdentityUnverifiable,
                    Message = string.Format(
                        role == EndpointRole.Source
                            ? AlneRio.Core.Resources.Strings.Validator_SourceVolumeUnverifiable
                            : AlneRio.Core.Resources.Strings.Validator_DestinationVolumeUnverifiable,
                        unverifiable.Reason),
                });
                break;
        }
    }

    /// <summary>
    /// Only these exception types are translated. Any other exception propagates unchanged.
    /// </summary>
    private static bool IsFileSystemFailure(Exception error)
        => error is System.IO.IOException
            or System.UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException;
}
