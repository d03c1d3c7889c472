using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>Where the saved profiles live. Failures are thrown as <see cref="SyncException"/>.</summary>
public interface IProfileStore
{
    IReadOnlyList<SyncProfile> LoadAll();

    /// <summary>
    /// Takes the complete list each time; the JSON store rewrites its whole file from it.
    /// </summary>
    void Save(IReadOnlyList<SyncProfile> profiles);
}
