using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>
/// <see cref="IProfileStore"/> that keeps everything in memory. For tests —
/// it owns no file, so no test can reach a real one.
/// </summary>
public sealed class InMemoryProfileStore(IEnumerable<SyncProfile>? profiles = null) : IProfileStore
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Null input starts empty; lists passed in and out are always new, so callers never hold the
    /// stored list.
    /// </summary>
    private List<SyncProfile> _profiles = profiles?.Select(p => p.Clone()).ToList() ?? [];
    private SyncError? _nextError;
    private int _saveCount;

    /// <summary>The next operation throws this (then the store recovers) — simulates a disk fault.</summary>
    public SyncError? NextError { get { using var held = _lock.EnterScope(); return _nextError; } set { using var held = _lock.EnterScope(); _nextError = value; } }

    /// <summary>How many times <see cref="Save"/> was called.</summary>
    public int SaveCount { get { using var held = _lock.EnterScope(); return _saveCount; } }

    /// <inheritdoc/>
    public IReadOnlyList<SyncProfile> LoadAll()
    {
        using var held = _lock.EnterScope();
        ThrowPendingError();
        return _profiles.Select(p => p.Clone()).ToList();
    }

    /// <inheritdoc/>
    public void Save(IReadOnlyList<SyncProfile> profiles)
    {
        using var held = _lock.EnterScope();
        // Checked before anything changes, so a faulted Save keeps the previous profiles and
        // SaveCount stays unchanged.
        ThrowPendingError();
        _profiles = profiles.Select(p => p.Clone()).ToList();
        _saveCount++;
    }

    private void ThrowPendingError()
    {
        if (_nextError is not { } error)
        {
            return;
        }
        // Cleared before throwing, so the fault fires exactly once and the next load or save
        // proceeds normally.
        _nextError = null;
        throw error.ToException();
    }
}
