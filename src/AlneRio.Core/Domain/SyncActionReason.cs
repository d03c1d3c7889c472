namespace AlneRio.Core.Domain;

/// <summary>
/// Structured reason for effective actions, skips/exclusions, and errors.
/// Localized text is projected from structured fields; evidence is available in details.
/// </summary>
public abstract record SyncActionReason
{
    /// <summary>
    /// Stable machine code for this reason class.
    /// </summary>
    public abstract string Code { get; }

    /// <summary>
    /// Localized human-readable description.
    /// </summary>
    public abstract string DisplayText { get; }

    /// <summary>
    /// The action will create a destination entry that is not present.
    /// </summary>
    public sealed record NotPresentInDestination : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "not_in_destination";

        /// <inheritdoc/>
        public override string DisplayText => AlneRio.Core.Resources.Strings.Reason_NotInDestination;
    }

    /// <summary>
    /// The action will replace a destination file because their sizes differ.
    /// </summary>
    /// <param name="Source">Source file size in bytes.</param>
    /// <param name="Destination">Destination file size in bytes.</param>
    public sealed record SizeDiffers(long Source, long Destination) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "size_differs";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_SizeDiffers,
            ByteFormatter.Format(Source),
            ByteFormatter.Format(Destination));
    }

    /// <summary>
    /// The action will replace a destination file because the source has a later modified time.
    /// </summary>
    public sealed record SourceIsNewer(FileTimestamp SourceTime, FileTimestamp DestinationTime) :
        SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "source_newer";

        /// <inheritdoc/>
        public override string DisplayText => AlneRio.Core.Resources.Strings.Reason_SourceNewer;
    }

    /// <summary>
    /// The action will replace a destination file because same-size timestamps are compatible but
    /// not byte-identical.
    /// </summary>
    public sealed record TimestampsDifferAmbiguously(
        FileTimestamp SourceTime,
        FileTimestamp DestinationTime) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "destination_newer";

        /// <inheritdoc/>
        public override string DisplayText =>
            AlneRio.Core.Resources.Strings.Reason_DestinationNewer;
    }

    /// <summary>
    /// The action will replace an entry whose filesystem entry type differs.
    /// </summary>
    public sealed record TypeChanged(EntryKind From, EntryKind To) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "type_changed";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_TypeChanged,
            EntryKindText.InlineName(From),
            EntryKindText.InlineName(To));
    }

    /// <summary>
    /// The action will replace a symbolic link because its raw target text differs.
    /// </summary>
    public sealed record SymlinkTargetChanged(string From, string To) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "link_target_changed";

        /// <inheritdoc/>
        public override string DisplayText =>
            AlneRio.Core.Resources.Strings.Reason_LinkTargetChanged;
    }

    /// <summary>
    /// No action is needed because the entry already has matching metadata.
    /// </summary>
    public sealed record IdenticalMetadata : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "identical";

        /// <inheritdoc/>
        public override string DisplayText => AlneRio.Core.Resources.Strings.Reason_Identical;
    }

    /// <summary>
    /// A destination ancestor will need to be created first.
    /// </summary>
    public sealed record MissingParentDirectory : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "missing_parent";

        /// <inheritdoc/>
        public override string DisplayText =>
            AlneRio.Core.Resources.Strings.Reason_MissingParent;
    }

    /// <summary>
    /// Planner-only compatibility reason. Never produced by detector evidence.
    /// </summary>
    public sealed record NotPresentInSource : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "not_in_source";

        /// <inheritdoc/>
        public override string DisplayText =>
            AlneRio.Core.Resources.Strings.Reason_NotInSource;
    }

    /// <summary>
    /// A ShotSync exact-name, size, modified-time rule excluded the source entry.
    /// </summary>
    public sealed record MatchedExclusionRule(string Description) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "excluded";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_Excluded,
            Description);
    }

    /// <summary>
    /// A source hidden item was intentionally ignored by policy.
    /// </summary>
    public sealed record HiddenFileSkipped : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "hidden_skipped";

        /// <inheritdoc/>
        public override string DisplayText =>
            AlneRio.Core.Resources.Strings.Reason_HiddenSkipped;
    }

    /// <summary>
    /// A source system metadata folder was intentionally ignored by policy.
    /// </summary>
    public sealed record SystemFolder(string Name) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "system_folder";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_SystemFolder,
            Name);
    }

    /// <summary>
    /// A direct source entry has a filesystem entry type not representable in .mhl metadata.
    /// </summary>
    public sealed record UnsupportedFileType(UnsupportedReason Reason) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "unsupported";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_Unsupported,
            EntryKindText.DisplayName(Reason));
    }

    /// <summary>
    /// A source direct child differs from another direct child only by case.
    /// </summary>
    public sealed record CaseCollision(string OtherPath) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "case_collision";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_CaseCollision,
            OtherPath);
    }

    /// <summary>
    /// A hard-linked regular file may be copied as separate data.
    /// </summary>
    public sealed record HardLinkNotPreserved(uint LinkCount) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "hard_link";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_HardLink,
            LinkCount);
    }

    /// <summary>
    /// A sparse regular file may expand on the destination filesystem.
    /// </summary>
    public sealed record SparseFileMayExpand : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "sparse";

        /// <inheritdoc/>
        public override string DisplayText => AlneRio.Core.Resources.Strings.Reason_Sparse;
    }

    /// <summary>
    /// A source symbolic link target escapes the planned source tree.
    /// </summary>
    public sealed record SymlinkEscapesSourceTree(string Target) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "link_escapes";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_LinkEscapes,
            Target);
    }

    /// <summary>
    /// The process cannot inspect a source file or directory.
    /// </summary>
    public sealed record PermissionDenied(string Detail) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "permission_denied";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_PermissionDenied,
            Detail);
    }

    /// <summary>
    /// The source scan could not complete normally.
    /// </summary>
    public sealed record ScanFailure(string Detail) : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "scan_failure";

        /// <inheritdoc/>
        public override string DisplayText => string.Format(
            AlneRio.Core.Resources.Strings.Reason_ScanFailure,
            Detail);
    }

    /// <summary>
    /// A file appears to be a cloud placeholder with no local data.
    /// </summary>
    public sealed record OnlineOnlyInSource : SyncActionReason
    {
        /// <inheritdoc/>
        public override string Code => "online_only_skipped";

        /// <inheritdoc/>
        public override string DisplayText =>
            AlneRio.Core.Resources.Strings.Reason_OnlineOnly;
    }
}
