/*
 * Defines two exception types that carry a typed error value, expose it through Error, and use its
 * Message as the exception text. DurabilityError is a closed set of nested records for failures
 * while staging and flushing a file and then flushing its parent folder. Each record supplies a
 * localized message, a fixed log token and whether it happened before commit. ToException wraps
 * any of them in a DurabilityException for throwing.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

public sealed class SyncException : Exception
{
    public SyncException(SyncError error) : base(error.Message)
    {
        Error = error;
    }

    public SyncError Error { get; }
}

public abstract record DurabilityError
{
    /// <summary>Localized user-facing message.</summary>
    public abstract string Message { get; }

    /// <summary>Machine-readable token, stable across languages, for app-log entries.</summary>
    public abstract string LogCode { get; }

    /// <summary>True when the failure happened before the destination file was committed.</summary>
    public abstract bool OccurredBeforeCommit { get; }

    /// <summary>
    /// Lets a caller build the error value first and then throw it with throw error.ToException().
    /// The exception's message is the error's Message, evaluated once when the exception is
    /// constructed.
    /// </summary>
    public DurabilityException ToException() => new(this);

    public sealed record PartialFileOpenFailed(string Path, int ErrorCode) : DurabilityError
    {
        public override string Message => string.Format(Strings.Durability_ErrorOpenStaged, Path, SyncError.SystemMessage(ErrorCode));
        public override string LogCode => "partial_open_failed";
        /// <summary>
        /// The three staged-file cases report true, because the failure came before the destination
        /// was committed. The two parent-folder cases report false.
        /// </summary>
        public override bool OccurredBeforeCommit => true;
    }

    public sealed record StagedFileChangedBeforeFlush(string Path, long ExpectedSize, long ActualSize) : DurabilityError
    {
        /// <summary>
        /// Both sizes go through ByteFormatter.Format, so the message shows them in formatted form
        /// rather than as raw byte counts.
        /// </summary>
        public override string Message => string.Format(Strings.Durability_ErrorStagedChanged, Path, ByteFormatter.Format(ExpectedSize), ByteFormatter.Format(ActualSize));
        public override string LogCode => "staged_file_changed";
        public override bool OccurredBeforeCommit => true;
    }

    public sealed record FileFlushFailed(string Path, int ErrorCode) : DurabilityError
    {
        public override string Message => string.Format(Strings.Durability_ErrorFlushFile, Path, SyncError.SystemMessage(ErrorCode));
        public override string LogCode => "file_flush_failed";
        public override bool OccurredBeforeCommit => true;
    }

    public sealed record ParentDirectoryOpenFailed(string Path, int ErrorCode) : DurabilityError
    {
        public override string Message => string.Format(Strings.Durability_ErrorOpenFolder, Path, SyncError.SystemMessage(ErrorCode));
        public override string LogCode => "parent_dir_open_failed";
        public override bool OccurredBeforeCommit => false;
    }

    public sealed record ParentDirectoryFlushFailed(string Path, int ErrorCode) : DurabilityError
    {
        public override string Message => string.Format(Strings.Durability_ErrorFlushFolder, Path, SyncError.SystemMessage(ErrorCode));
        public override string LogCode => "parent_dir_flush_failed";
        public override bool OccurredBeforeCommit => false;
    }
}

public sealed class DurabilityException : Exception
{
    public DurabilityException(DurabilityError error) : base(error.Message)
    {
        Error = error;
    }

    public DurabilityError Error { get; }
}
