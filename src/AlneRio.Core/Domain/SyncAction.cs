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

    public FileSystemEntry? SourceEntry { get; init; }

    public FileSystemEntry? DestinationEntry { get; init; }

    /// <summary>
    /// Bajty potrzebne do wykonania akcji: pełna wielkość pliku dla kopiowania, samo wnętrze ADS dla
    /// zapisu/usuwania alternate data stream albo <c>0</c>, gdy akcja nie wymaga dużego transferu.
    /// </summary>
    public long ExpectedBytes { get; init; }

    /// <summary>
    /// Rozmiar do pokazania użytkownikowi. Dla usuwania/nadpisania używa bieżącego rozmiaru docelowego,
    /// nie oczekiwanego rozmiaru źródła.
    /// </summary>
    public long DisplaySize => ExpectedBytes > 0
        ? ExpectedBytes
        : DestinationEntry?.Size ?? SourceEntry?.Size ?? 0;
}
