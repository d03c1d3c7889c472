/*
 * Declares the file-system abstraction the core works through, plus small records for copy
 * options, copy results and item identity, and static rules for slash-separated path strings. The
 * path helpers first normalize both inputs by collapsing doubled slashes and trimming trailing
 * ones, then compare ordinally, so equality and containment are purely textual and case-sensitive.
 */
using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

public interface IFileSystem
{
    FileSystemEntry Entry(string path, RelativePath relativePath);
    IReadOnlyList<FileSystemEntry> Children(string directoryPath, RelativePath relativePath);
    bool Exists(string path);
    bool IsDirectory(string path);
    bool IsRealDirectory(string path);
    bool IsReadable(string path);
    bool IsWritable(string path);
    string CanonicalPath(string path);
    ItemIdentity Identity(string path);
    VolumeInfo VolumeInfo(string path);
    string? SymlinkTarget(string path);
    CloudFolderInfo CloudFolder(string path);
    void CreateDirectory(string path);
    void CreateSymlink(string path, string target, bool isDirectory = false);
    void RemoveItem(string path);
    void AtomicallyReplace(string finalPath, string stagedPath, bool requireAbsent, bool writeThrough = false);
    void MoveItem(string source, string destination);
    CopyOutcome CopyFile(string source, string destination, CopyFileOptions options, Action<long> progress, Func<bool> shouldCancel);
    IReadOnlyList<string> ApplyMetadata(FileSystemEntry entry, string path, MetadataPolicy policy);

    /// <summary>
    /// Re-applies metadata to a completed destination.
    /// </summary>
    IReadOnlyList<string> ApplyMetadata(FileSystemEntry entry, string path, MetadataPolicy policy, string sourcePath)
        => ApplyMetadata(entry, path, policy);

    string Sha256(string path, Func<bool> shouldCancel);
}

public sealed record CopyFileOptions
{
    public MetadataPolicy MetadataPolicy { get; init; } = MetadataPolicy.Extended;
    public bool Unbuffered { get; init; }
}

public sealed record CopyOutcome(
    long BytesWritten,
    IReadOnlyList<string> MetadataProblems,
    bool UsedClone = false)
{
    /// <summary>
    /// Shorthand for a copy that reports no metadata problems and did not use a clone.
    /// </summary>
    public CopyOutcome(long bytesWritten) : this(bytesWritten, [], false) { }
}

public sealed record ItemIdentity
{
    public required string FinalPath { get; init; }
    public (ulong Device, ulong Object)? Id { get; init; }

    /// <summary>
    /// Only an identity whose Id is present with a nonzero Object can match, so two identities that
    /// both have Object 0 or no Id are never the same item.
    /// </summary>
    public bool IsSameItemAs(ItemIdentity other) =>
        Id is { Object: not 0 } id && id == other.Id;
}

public static class PathRules
{
    public static string Normalize(string path)
    {
        if (path.Length == 0)
        {
            return path;
        }

        var value = path;
        // A single Replace is not enough: "///" becomes "//" after one pass, so the loop repeats
        // until no doubled slash remains.
        while (value.Contains("//", StringComparison.Ordinal))
        {
            value = value.Replace("//", "/", StringComparison.Ordinal);
        }

        value = value.TrimEnd('/');
        // Trimming turns the root "/" (or "///") into an empty string, so the root is restored
        // here.
        return value.Length == 0 ? "/" : value;
    }

    public static bool IsSame(string first, string second) =>
        string.Equals(Normalize(first), Normalize(second), StringComparison.Ordinal);

    public static bool IsInside(string candidate, string container)
    {
        var child = Normalize(candidate);
        var parent = Normalize(container);
        // After normalization the parent ends in '/' only when it is the root. The boundary check
        // keeps "/a/bc" from counting as inside "/a/b", while "/a/b/c" does count; equal paths are
        // never inside.
        return child.Length > parent.Length
            && child.StartsWith(parent, StringComparison.Ordinal)
            && (parent.EndsWith('/') || child[parent.Length] == '/');
    }

    public static bool IsSameOrInside(string candidate, string container) =>
        IsSame(candidate, container) || IsInside(candidate, container);

    public static string? RelativePart(string path, string container)
    {
        if (IsSame(path, container))
        {
            // An empty string means the path is the container itself, unlike null, which means it
            // lies outside.
            return "";
        }

        if (!IsInside(path, container))
        {
            return null;
        }

        var parent = Normalize(container);
        // For "/a/b/c" in "/a/b" the slice is "/c", trimmed to "c"; for "/x/y" in "/" it is "x/y".
        return Normalize(path)[parent.Length..].TrimStart('/');
    }
}
