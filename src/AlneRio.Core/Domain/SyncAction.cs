using System.Diagnostics.CodeAnalysis;

namespace AlneRio.Core.Domain;

/// <param name="Type">What the engine should do.</param>
/// <param name="RelativePath">Path relative to the synchronized root.</param>
/// <param name="Reason">Explainable runtime reason for the UI/log.</param>
/// <param name="SourceEntry">Source entry when the action copies/renames/deletes from source.</param>
/// <param name="DestinationEntry">Destination entry when the action updates/renames/deletes destination.</param>
public sealed record SyncAction
{
    public required SyncActionType Type { get; init; }
    public required RelativePath RelativePath { get; init; }

    public required SyncActionReason Reason { get; init; }

    /// <summary>
    /// Either entry may be null. When ExpectedBytes is 0, DisplaySize falls back to the
    /// destination's size, then the source's, then 0.
    /// </summary>
    public FileSystemEntry? SourceEntry { get; init; }

    /// <summary>
    /// Because of that order, a zero-byte copy over an existing destination shows the destination's
    /// current size.
    /// </summary>
    public FileSystemEntry? DestinationEntry { get; init; }

    /// <summary>
    /// Bytes the action needs to move: the whole file's size for a copy, or <c>0</c> when the action
    /// needs no large transfer.
    /// </summary>
    public long ExpectedBytes { get; init; }

    /// <summary>
    /// The size to show the user. For an archive or overwrite it uses the destination's current size,
    /// not the source's expected size.
    /// </summary>
    public long DisplaySize => ExpectedBytes > 0
        ? ExpectedBytes
        : DestinationEntry?.Size ?? SourceEntry?.Size ?? 0;
}
