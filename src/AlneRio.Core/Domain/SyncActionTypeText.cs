/*
 * Extension methods classify each SyncActionType. They give it a localized label from the resource
 * strings, and report whether it copies file data, counts as executable, or is destructive.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

public static class SyncActionTypeText
{
    /// <summary>
    /// Any value not listed, including an undefined numeric value, falls through to the error
    /// label.
    /// </summary>
    public static string DisplayName(this SyncActionType type) => type switch
    {
        SyncActionType.CreateDirectory => Strings.Action_CreateFolder,
        SyncActionType.CopyNewFile => Strings.Action_Copy,
        SyncActionType.ReplaceChangedFile => Strings.Action_Update,
        SyncActionType.PreserveUnchangedFile => Strings.Action_Unchanged,
        SyncActionType.CreateSymlink => Strings.Action_CreateLink,
        SyncActionType.ReplaceSymlink => Strings.Action_UpdateLink,
        SyncActionType.ArchiveDestinationItem => Strings.Action_Archive,
        SyncActionType.ExcludeItem => Strings.Action_Excluded,
        SyncActionType.SkipUnsupportedItem => Strings.Action_Skipped,
        SyncActionType.SkipOnlineOnlyFile => Strings.Action_NotDownloaded,
        SyncActionType.Warning => Strings.Action_Warning,
        _ => Strings.Action_Error,
    };

    /// <summary>
    /// Only new and changed files count, so directory and symlink actions return false.
    /// </summary>
    public static bool TransfersData(this SyncActionType type) =>
        type is SyncActionType.CopyNewFile or SyncActionType.ReplaceChangedFile;

    /// <summary>
    /// Unchanged, excluded, skipped, online-only, warning and error actions return false.
    /// </summary>
    public static bool IsExecutable(this SyncActionType type) =>
        type is SyncActionType.CreateDirectory or SyncActionType.CopyNewFile
            or SyncActionType.ReplaceChangedFile or SyncActionType.CreateSymlink
            or SyncActionType.ReplaceSymlink or SyncActionType.ArchiveDestinationItem;

    /// <summary>
    /// Only archiving counts, so replacing a changed file is not treated as destructive.
    /// </summary>
    public static bool IsDestructive(this SyncActionType type) =>
        type is SyncActionType.ArchiveDestinationItem;
}
