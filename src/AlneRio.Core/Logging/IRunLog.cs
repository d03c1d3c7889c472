using AlneRio.Core.Domain;

namespace AlneRio.Core.Logging;

/// <summary>Where a finished run's log goes.</summary>
public interface IRunLog
{
    /// <summary>Writes the run's log; false when it could not be written. Never throws.</summary>
    bool Write(SyncRunResult result, SyncPlan plan, SyncProfile profile, IReadOnlyList<ActionResult> actions);

    /// <summary>Where the run's log is written.</summary>
    string LogFilePath(Guid runId);
}
