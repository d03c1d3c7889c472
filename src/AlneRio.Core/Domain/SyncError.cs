/*
 * Every failure is a record whose Message is built on each read from a resource format and the
 * record's own fields, with a fixed LogCode token for logs and an IsFatalToRun flag that decides
 * whether the run stops. The base default is fatal. ItemError turns that off for every per-item
 * case, and ProfileStoreFailure and RunLogFailure turn it off directly. ToException wraps the
 * value for throwing. SyncExecutor catches the wrapped error and reads its type to choose between
 * skipping the item, recording an item failure, or stopping the run.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// Everything that can stop a sync or one of its items, as data: a localized message, a stable log code,
/// and whether the run can go on past it. Thrown wrapped in a <see cref="SyncException"/>.
/// </summary>
public abstract record SyncError
{
    /// <summary>Localized user-facing message.</summary>
    public abstract string Message { get; }

    /// <summary>Machine-readable token, stable across languages, for log entries.</summary>
    public abstract string LogCode { get; }

    /// <summary>True when the run cannot go on past this error; false for a failure of one item.</summary>
    public virtual bool IsFatalToRun => true;

    /// <summary>
    /// The record goes into the exception unchanged, so catch sites can match on the wrapped
    /// Error's type.
    /// </summary>
    public SyncException ToException() => new(this);

    /// <summary>The operating system's own wording for an error number; empty for 0.</summary>
    public static string SystemMessage(int errno) => FileSystem.FileSystemError.SystemMessage(errno);

    /// <summary>A failure of one item; the run goes on with the others.</summary>
    public abstract record ItemError : SyncError
    {
        /// <summary>
        /// Every record deriving from ItemError inherits false here. The run-level records below
        /// keep the base true unless they override it themselves.
        /// </summary>
        public override bool IsFatalToRun => false;
    }

    /// <summary>
    /// Run-level errors follow, down to VolumeDisappeared. Each is fatal unless it overrides
    /// IsFatalToRun.
    /// </summary>
    public sealed record SourceNotReadable(string Path) : SyncError
    {
        /// <summary>
        /// The path is put into the localized format as given, not as a RelativePath.
        /// </summary>
        public override string Message => string.Format(Strings.Error_SourceNotReadable, Path);
        public override string LogCode => "source_not_readable";
    }

    public sealed record DestinationNotWritable(string Path) : SyncError
    {
        public override string Message => string.Format(Strings.Error_DestinationNotWritable, Path);
        public override string LogCode => "destination_not_writable";
    }

    public sealed record InsufficientDestinationSpace(long Required, long Available) : SyncError
    {
        /// <summary>
        /// Only the message formats the byte counts for display; Required and Available stay raw
        /// longs on the record.
        /// </summary>
        public override string Message => string.Format(Strings.Error_InsufficientSpace, ByteFormatter.Format(Required), ByteFormatter.Format(Available));
        public override string LogCode => "insufficient_destination_space";
    }

    public sealed record VolumeNotMounted(EndpointRole Role, string? Name) : SyncError
    {
        /// <summary>
        /// A null Name picks the unnamed wording. Given a name such as "Data", the second format
        /// puts it after the role's inline name.
        /// </summary>
        public override string Message => Name is null
            ? string.Format(Strings.Error_VolumeNotMounted, Role.InlineName())
            : string.Format(Strings.Error_NamedVolumeNotMounted, Role.InlineName(), Name);
        public override string LogCode => "volume_not_mounted";
    }

    public sealed record EndpointNotFound(EndpointRole Role, string Path) : SyncError
    {
        public override string Message => string.Format(Strings.Error_EndpointNotFound, Role.InlineName(), Path);
        public override string LogCode => "endpoint_not_found";
    }

    public sealed record EndpointNotADirectory(EndpointRole Role, string Path) : SyncError
    {
        public override string Message => string.Format(Strings.Error_EndpointNotADirectory, Role.InlineName(), Path);
        public override string LogCode => "endpoint_not_a_directory";
    }

    /// <summary>
    /// Identical holds one path, since both roots are the same folder. The two nesting cases below
    /// hold both roots.
    /// </summary>
    public sealed record SourceAndDestinationIdentical(string Path) : SyncError
    {
        public override string Message => string.Format(Strings.Error_SameFolder, Path);
        public override string LogCode => "source_and_destination_identical";
    }

    public sealed record DestinationInsideSource(string Source, string Destination) : SyncError
    {
        public override string Message => string.Format(Strings.Error_DestinationInsideSource, Source, Destination);
        public override string LogCode => "destination_inside_source";
    }

    public sealed record SourceInsideDestination(string Source, string Destination) : SyncError
    {
        public override string Message => string.Format(Strings.Error_SourceInsideDestination, Source, Destination);
        public override string LogCode => "source_inside_destination";
    }

    /// <summary>
    /// Reason carries the text of VolumeIdentity.Compare's Mismatch, such as differing UUIDs or
    /// mount sources.
    /// </summary>
    public sealed record VolumeIdentityMismatch(EndpointRole Role, string Reason) : SyncError
    {
        public override string Message => string.Format(Strings.Error_VolumeIdentityMismatch, Role.InlineName(), Reason);
        public override string LogCode => "volume_identity_mismatch";
    }

    public sealed record FolderNotChosen(EndpointRole Role) : SyncError
    {
        public override string Message => string.Format(Strings.Error_FolderNotChosen, Role.InlineName());
        public override string LogCode => "folder_not_chosen";
    }

    /// <summary>
    /// There is no data, so any two instances are equal under record equality.
    /// </summary>
    public sealed record ConfirmationRequired : SyncError
    {
        public override string Message => Strings.Error_ConfirmationRequired;
        public override string LogCode => "confirmation_required";
    }

    public sealed record ProfileStoreFailure(string Detail) : SyncError
    {
        public override string Message => string.Format(Strings.Error_ProfileStore, Detail);
        public override string LogCode => "profile_store_failure";
        /// <summary>
        /// Non-fatal without being an ItemError: it does not stop the run, but it is not a failure
        /// of one item either.
        /// </summary>
        public override bool IsFatalToRun => false;
    }

    public sealed record RunLogFailure(string Detail) : SyncError
    {
        public override string Message => string.Format(Strings.Error_RunLog, Detail);
        public override string LogCode => "run_log_failure";
        /// <summary>
        /// As with the profile store, a failed run log leaves the run's outcome to the other
        /// errors.
        /// </summary>
        public override bool IsFatalToRun => false;
    }

    /// <summary>
    /// SyncExecutor treats this type apart: it is set as the run's fatal error, and the outcome
    /// becomes Cancelled rather than Failed.
    /// </summary>
    public sealed record Cancelled : SyncError
    {
        public override string Message => Strings.Error_Cancelled;
        public override string LogCode => "cancelled";
    }

    /// <summary>
    /// Fatal by the base default. SyncExecutor raises it from RecheckVolumes through SetFatal, and
    /// from an item whose I/O errno indicates volume loss.
    /// </summary>
    public sealed record VolumeDisappeared(EndpointRole Role) : SyncError
    {
        public override string Message => string.Format(Strings.Error_VolumeDisappeared, Role.InlineName());
        public override string LogCode => "volume_disappeared";
    }

    /// <summary>
    /// ErrorCode keeps the errno for the record. The message shows only the path and the system
    /// detail text.
    /// </summary>
    public sealed record CopyFailed(RelativePath Path, int ErrorCode, string Detail) : ItemError
    {
        public override string Message => string.Format(Strings.Error_CopyFailed, Path, Detail);
        public override string LogCode => "copy_failed";
    }

    /// <summary>
    /// This shares the generic item-detail format with DurabilityFailed; the LogCode is what tells
    /// them apart in logs.
    /// </summary>
    public sealed record MetadataPreservationFailed(RelativePath Path, string Detail) : ItemError
    {
        public override string Message => string.Format(Strings.Error_ItemDetail, Path, Detail);
        public override string LogCode => "metadata_not_preserved";
    }

    /// <summary>
    /// The two digests are kept on the record but are not part of the message, which names only the
    /// path.
    /// </summary>
    public sealed record VerificationFailed(RelativePath Path, string SourceDigest, string DestinationDigest) : ItemError
    {
        public override string Message => string.Format(Strings.Error_VerificationFailed, Path);
        public override string LogCode => "verification_failed";
    }

    /// <summary>
    /// SyncExecutor catches this one around CopyFile and records the item as skipped, not failed.
    /// </summary>
    public sealed record SourceChangedSinceAnalysis(RelativePath Path, string Detail) : ItemError
    {
        public override string Message => string.Format(Strings.Error_SourceChanged, Path, Detail);
        public override string LogCode => "source_changed";
    }

    public sealed record AtomicReplaceFailed(RelativePath Path, int ErrorCode, string Detail) : ItemError
    {
        public override string Message => string.Format(Strings.Error_ReplaceFailed, Path, Detail);
        public override string LogCode => "atomic_replace_failed";
    }

    public sealed record SymlinkNotPermitted(RelativePath Path) : ItemError
    {
        public override string Message => string.Format(Strings.Error_SymlinkNotPermitted, Path);
        public override string LogCode => "symlink_not_permitted";
    }

    public sealed record DirectoryCreationFailed(RelativePath Path, string Detail) : ItemError
    {
        public override string Message => string.Format(Strings.Error_DirectoryCreationFailed, Path, Detail);
        public override string LogCode => "directory_creation_failed";
    }

    /// <summary>
    /// Unlike the others, both the message text and the LogCode come from the wrapped
    /// DurabilityError, so the code varies with that error. SyncExecutor builds it from a
    /// DurabilityException.
    /// </summary>
    public sealed record DurabilityFailed(RelativePath Path, DurabilityError Error) : ItemError
    {
        public override string Message => string.Format(Strings.Error_ItemDetail, Path, Error.Message);
        public override string LogCode => Error.LogCode;
    }

    public sealed record OnlineOnlyDownloadFailed(RelativePath Path, int ErrorCode, string Detail) : ItemError
    {
        public override string Message => string.Format(Strings.Error_DownloadFailed, Path, Detail);
        public override string LogCode => "online_only_download_failed";
    }
}
