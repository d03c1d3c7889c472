/*
 * Maps the sync settings enums to localized names and summaries from the string resources, and
 * derives a few behaviour flags from them. Each switch names one or two values explicitly and
 * sends every other value to a fallback: Mirror, no verification, Strict metadata, or excluding
 * hidden files.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// User-facing names and descriptions for the sync settings enums.
/// </summary>
public static class SyncModeText
{
    public static string DisplayName(this SyncMode mode) => mode switch
    {
        SyncMode.Update => Strings.Mode_Update,
        _ => Strings.Mode_Mirror,
    };

    public static string Summary(this SyncMode mode) => mode switch
    {
        SyncMode.Update => Strings.Mode_UpdateSummary,
        _ => Strings.Mode_MirrorSummary,
    };

    /// <summary>
    /// Only Mirror permits deleting items at the destination, so Update and any other value return
    /// false.
    /// </summary>
    public static bool CanRemoveDestinationItems(this SyncMode mode) => mode == SyncMode.Mirror;

    public static string DisplayName(this VerificationMode mode) => mode switch
    {
        VerificationMode.VerifyCopiedFiles => Strings.Verification_Verify,
        _ => Strings.Verification_None,
    };

    public static string Summary(this VerificationMode mode) => mode switch
    {
        VerificationMode.VerifyCopiedFiles => Strings.Verification_VerifySummary,
        _ => Strings.Verification_NoneSummary,
    };

    public static string DisplayName(this MetadataPolicy policy) => policy switch
    {
        MetadataPolicy.Basic => Strings.Metadata_Basic,
        MetadataPolicy.Extended => Strings.Metadata_Extended,
        _ => Strings.Metadata_Strict,
    };

    public static string Summary(this MetadataPolicy policy) => policy switch
    {
        MetadataPolicy.Basic => Strings.Metadata_BasicSummary,
        MetadataPolicy.Extended => Strings.Metadata_ExtendedSummary,
        _ => Strings.Metadata_StrictSummary,
    };

    /// <summary>
    /// Basic is the only policy that omits extended metadata, so Extended, Strict and any other
    /// value return true. Only Strict turns metadata loss into a failure.
    /// </summary>
    public static bool IncludesExtendedMetadata(this MetadataPolicy policy) => policy != MetadataPolicy.Basic;
    public static bool FailsOnMetadataLoss(this MetadataPolicy policy) => policy == MetadataPolicy.Strict;

    public static string DisplayName(this HiddenFilePolicy policy) => policy switch
    {
        HiddenFilePolicy.Include => Strings.Hidden_Include,
        _ => Strings.Hidden_Exclude,
    };
}
