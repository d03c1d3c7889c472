namespace AlneRio.Core.Domain;

/// <summary>
/// Per-run record of a problem encountered during sync.
/// </summary>
public sealed record RecordedError
{
    /// <summary>Unique id of this record.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Relative path the error concerns, or <c>null</c> for run-wide errors.</summary>
    public RelativePath? RelativePath { get; init; }

    /// <summary>Machine code of the error.</summary>
    public required string Code { get; init; }

    /// <summary>Message describing the error.</summary>
    public required string Message { get; init; }

    /// <summary>Builds a record from a <see cref="SyncError"/>.</summary>
    public static RecordedError From(SyncError error, RelativePath? path = null) => new()
    {
        RelativePath = path,
        Code = error.LogCode,
        Message = error.Message,
    };
}
