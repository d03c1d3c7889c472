/*
 * Describes one warning raised during a sync: a category, an optional relative path and a message.
 * CategoryName maps each category to a localized display string from the Strings resources.
 */
using System.Text.Json.Serialization;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

public sealed record SyncWarning
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless the initializer sets one. A with-expression
    /// copies the existing Id, so a copy keeps the same identity.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Both Category and Message are required, so any object initializer that leaves either unset
    /// fails to compile.
    /// </summary>
    public required WarningCategory Category { get; init; }
    public RelativePath? RelativePath { get; init; }
    public required string Message { get; init; }

    /// <summary>
    /// Categories are written to and read from JSON by member name rather than number. Renaming a
    /// member therefore changes the serialized text.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<WarningCategory>))]
    public enum WarningCategory
    {
        UnsupportedFileType,
        SymlinkEscape,
        CaseCollision,
        HardLink,
        SparseFile,
        MetadataNotPreserved,
        PermissionDenied,
        VolumeIdentityUnverifiable,
        SourceChangedDuringRun,
        FreeSpaceTight,
        ArchiveOnDifferentVolume,
        DurabilityUncertain,
        OrphanedPartialFile,
        ScanError,
        OnlineOnlyFile,
        /// <summary>
        /// Other has no arm of its own in CategoryName and falls through to the default arm.
        /// </summary>
        Other
    }

    /// <summary>
    /// Other, any undefined value cast to the enum, and any member added later without its own arm
    /// all map to Strings.Action_Warning.
    /// </summary>
    public static string CategoryName(WarningCategory category) => category switch
    {
        WarningCategory.UnsupportedFileType => Strings.WarningKind_Unsupported,
        WarningCategory.SymlinkEscape => Strings.WarningKind_LinkEscape,
        WarningCategory.CaseCollision => Strings.WarningKind_CaseCollision,
        WarningCategory.HardLink => Strings.WarningKind_HardLink,
        WarningCategory.SparseFile => Strings.WarningKind_Sparse,
        WarningCategory.MetadataNotPreserved => Strings.WarningKind_Metadata,
        WarningCategory.PermissionDenied => Strings.WarningKind_PermissionDenied,
        WarningCategory.VolumeIdentityUnverifiable => Strings.WarningKind_VolumeUnverifiable,
        WarningCategory.SourceChangedDuringRun => Strings.WarningKind_SourceChanged,
        WarningCategory.FreeSpaceTight => Strings.WarningKind_FreeSpace,
        WarningCategory.ArchiveOnDifferentVolume => Strings.WarningKind_ArchiveVolume,
        WarningCategory.DurabilityUncertain => Strings.WarningKind_Durability,
        WarningCategory.OrphanedPartialFile => Strings.WarningKind_Partial,
        WarningCategory.ScanError => Strings.WarningKind_ScanError,
        WarningCategory.OnlineOnlyFile => Strings.WarningKind_OnlineOnly,
        _ => Strings.Action_Warning,
    };
}
