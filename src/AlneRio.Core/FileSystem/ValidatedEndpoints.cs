/*
 * Immutable record that carries a source and destination path together with their canonical forms,
 * volume details and warnings.
 */
using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

/// <summary>
/// IsSameVolume is stored as its own value beside both volumes and is not computed from them here.
/// </summary>
public sealed record ValidatedEndpoints(
    string SourcePath,
    string DestinationPath,
    string CanonicalSourcePath,
    string CanonicalDestinationPath,
    VolumeInfo SourceVolume,
    VolumeInfo DestinationVolume,
    bool IsSameVolume,
    IReadOnlyList<SyncWarning> Warnings);
