namespace AlneRio.Core.Domain;

/// <summary>Outcome of executing a single <see cref="SyncAction"/>.</summary>
/// <param name="RelativePath">Path the action concerned.</param>
/// <param name="Type">Kind of operation attempted.</param>
/// <param name="Succeeded"><see langword="true"/> if the filesystem operation completed; <see langword="false"/> if it failed (detail in <paramref name="ErrorCode"/> / <paramref name="ErrorMessage"/>).</param>
/// <param name="BytesWritten">Byte count written for this action, when applicable; otherwise 0.</param>
/// <param name="DurationSeconds">Wall time spent on this action.</param>
public sealed record ActionResult(
    RelativePath RelativePath,
    SyncActionType Type,
    bool Succeeded,
    long BytesWritten,
    double DurationSeconds,
    string? ErrorCode = null,
    string? ErrorMessage = null);
