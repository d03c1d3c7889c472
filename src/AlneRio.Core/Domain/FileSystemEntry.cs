using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace AlneRio.Core.Domain;

/// <summary>
/// Value equality covers every property, so two scans of one item compare equal only when every
/// time, id, attribute and link field matches.
/// </summary>
public sealed record FileSystemEntry
{
    public required RelativePath RelativePath { get; init; }
    public required EntryKind Kind { get; init; }

    /// <summary>Logical byte length for files; target length for symlinks; 0 for directories.</summary>
    public long Size { get; init; }
    /// <summary>Physical bytes on disk (0 if unknown).</summary>
    public long AllocatedBytes { get; init; }
    public required FileTimestamp ModificationTime { get; init; }
    public FileTimestamp? CreationTime { get; init; }
    public FileTimestamp? AccessTime { get; init; }
    public FileAttributes Attributes { get; init; }
    public int Permissions { get; init; } = 420;

    /// <summary>POSIX owner uid; 0 when unavailable.</summary>
    public uint OwnerId { get; init; }
    /// <summary>POSIX owning gid; 0 when unavailable.</summary>
    public uint GroupId { get; init; }

    /// <summary>For symlinks: the stored target text, byte-exact.</summary>
    public string? SymlinkTarget { get; init; }

    public UnsupportedReason? UnsupportedReason { get; init; }

    /// <summary>st_dev of the item; combined with <see cref="FileId"/> identifies a namespace node.</summary>
    public ulong DeviceId { get; init; }
    /// <summary>st_ino of the item.</summary>
    public ulong FileId { get; init; }
    /// <summary>st_nlink: anything above 1 means the same inode is reachable under several names.</summary>
    public uint HardLinkCount { get; init; } = 1;

    /// <summary>Always false on platforms without dataless support.</summary>
    public bool IsDataless { get; init; }

    public bool IsHidden => (Attributes & FileAttributes.Hidden) != 0;
    public bool IsSystem => (Attributes & FileAttributes.System) != 0;
    public bool IsReadOnly => (Attributes & FileAttributes.ReadOnly) != 0;

    /// <summary>
    /// Empty files, dataless files and non-regular entries never count as sparse, whatever the
    /// SparseFile attribute says.
    /// </summary>
    public bool IsLikelySparse =>
        Kind == EntryKind.RegularFile && Size > 0 && !IsDataless &&
        (Attributes & FileAttributes.SparseFile) != 0;

    /// <summary>
    /// Directories and symlinks with a link count above 1 are not treated as hard-linked.
    /// </summary>
    public bool IsHardLinked => Kind == EntryKind.RegularFile && HardLinkCount > 1;
    /// <summary>
    /// Decided by the Directory attribute alone; the target is not resolved.
    /// </summary>
    public bool IsDirectoryLink => Kind == EntryKind.SymbolicLink && (Attributes & FileAttributes.Directory) != 0;
}
