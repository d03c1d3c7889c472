/*
 * Maps entry kinds and unsupported reasons to localized labels from Strings: a capitalized label
 * for display and a lowercase noun for running text.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>Display labels for <see cref="EntryKind"/> and <see cref="UnsupportedReason"/>.</summary>
public static class EntryKindText
{
    /// <summary>
    /// Any kind not listed here, not only the unsupported one, gets the unsupported label.
    /// </summary>
    public static string DisplayName(this EntryKind kind) => kind switch
    {
        EntryKind.Directory => Strings.Kind_Folder,
        EntryKind.RegularFile => Strings.Kind_File,
        EntryKind.SymbolicLink => Strings.Kind_SymbolicLink,
        _ => Strings.Kind_Unsupported,
    };

    /// <summary>A lowercase noun for running sentences ("and ... folders").</summary>
    public static string InlineName(this EntryKind kind) => kind switch
    {
        EntryKind.Directory => Strings.KindInline_Folder,
        EntryKind.RegularFile => Strings.KindInline_File,
        EntryKind.SymbolicLink => Strings.KindInline_SymbolicLink,
        _ => Strings.KindInline_Unsupported,
    };

    /// <summary>
    /// Any reason value not matched here shows the unknown-reason label.
    /// </summary>
    public static string DisplayName(this UnsupportedReason reason) => reason switch
    {
        UnsupportedReason.MountPoint => Strings.Unsupported_MountPoint,
        UnsupportedReason.Socket => Strings.Unsupported_Socket,
        UnsupportedReason.Fifo => Strings.Unsupported_Fifo,
        UnsupportedReason.BlockDevice => Strings.Unsupported_BlockDevice,
        UnsupportedReason.CharacterDevice => Strings.Unsupported_CharacterDevice,
        _ => Strings.Unsupported_Unknown,
    };
}
