using AlneRio.Core.Domain;
using AlneRio.Resources;

namespace AlneRio.Shell;

/// <summary>Runs a profile through the model when its schedule says it is due.</summary>
public sealed class Scheduler(AppModel model)
{
    /// <summary>
    /// The run's outcome, or null when the profile is not due. A timed schedule is due by
    /// <see cref="SyncSchedule.IsDue"/>, a when-connected one when <paramref name="connected"/>.
    /// </summary>
    /// <param name="timeout">How long to wait for a run already going in this model to end first.</param>
    public async Task<AppModel.ScheduledRunOutcome?> RunIfDueAsync(Guid profileId, bool connected, TimeSpan timeout)
    {
        // Waits at most timeout for an unfinished earlier run. WhenAny never throws, so an earlier
        // run that faulted counts as ended.
        if (model.Running is { IsCompleted: false } running && await Task.WhenAny(running, Task.Delay(timeout)) != running)
            return new AppModel.ScheduledRunOutcome.Failed(string.Format(Strings.Run_StillRunning, timeout));

        if (model.Profiles.FirstOrDefault(p => p.Id == profileId) is not { } profile)
            return new AppModel.ScheduledRunOutcome.Failed(string.Format(Strings.Run_UnknownProfile, profileId));

        // A when-connected schedule ignores time and the last sync; a timed one ignores connected.
        var due = profile.Schedule.Kind == SyncSchedule.ScheduleKind.WhenConnected
            ? connected
            : profile.Schedule.IsDue(profile.LastSyncDate, DateTimeOffset.Now);
        if (!due)
            return null;

        // Due is checked first, so an unrunnable profile that is not due yields null, not a
        // failure.
        if (!profile.IsRunnable)
            return new AppModel.ScheduledRunOutcome.Failed(string.Join(" ", profile.ValidationProblems));

        return await model.RunAsync(profile);
    }
}
