using AlneRio.Core.Domain;

namespace AlneRio.Core.Recovery;

/// <summary>One run folder of an archive: <c>.AlneRio-Archive/{id}/{timestamp}</c>, with what it holds.</summary>
/// <param name="Inaccessible">Folders inside it that could not be listed, so the counts are lower bounds.</param>
public sealed record ArchiveRun(RelativePath RelativePath, Guid? SessionId, DateTimeOffset? Timestamp, int Files, long Bytes, int Inaccessible);

/// <summary>One item inside an archived run, relative to the run folder.</summary>
public sealed record ArchiveItem(RelativePath RelativePath, long Size, EntryKind Kind, bool Readable);

/// <summary>Every archived run at a destination, newest first, with the destination volume's space.</summary>
/// <param name="Incomplete">Something could not be listed, so the list or its sizes may be short.</param>
public sealed record ArchiveOverview(List<ArchiveRun> Runs, long AvailableBytes, long CapacityBytes, bool Incomplete);

/// <summary>What deleting archived runs did, and what it refused or failed to do.</summary>
public sealed class ArchiveDeletionReport
{
    /// <summary>
    /// Refusals and failures stay in separate lists: a refusal means no removal was attempted, and
    /// a failure means one was attempted and did not succeed.
    /// </summary>
    private readonly List<string> _refusals = [];
    private readonly List<string> _failures = [];

    /// <summary>Items left alone because removing them was not safe.</summary>
    public IReadOnlyList<string> Refusals => _refusals;

    /// <summary>Items whose removal was attempted and failed.</summary>
    public IReadOnlyList<string> Failures => _failures;

    /// <summary>
    /// These counters are settable so the deleting code can fill them in as it goes. Each starts at
    /// zero, and nothing here keeps them consistent with the two lists.
    /// </summary>
    public bool WasCancelled { get; set; }
    public int FilesRemoved { get; set; }
    public int DirectoriesRemoved { get; set; }
    public long BytesReclaimed { get; set; }

    /// <summary>
    /// Reasons are kept in the order they arrive; the same reason added twice appears twice.
    /// </summary>
    public void Refuse(string reason) => _refusals.Add(reason);

    public void Fail(string reason) => _failures.Add(reason);
}
