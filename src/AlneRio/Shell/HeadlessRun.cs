using System;
using AlneRio.Core.Domain;

namespace AlneRio.Shell;

/// <summary>
/// Runs one configured profile once, if it is due, then exits. This is the engine's scheduled
/// entry point.
///
/// Runs on a presentation-agnostic <see cref="SingleThreadLoop"/> rather than the GUI's
/// platform loop, and goes through <see cref="Scheduler"/> with its own <see cref="AppModel"/>.
/// </summary>
public static class HeadlessRun
{
    /// <summary>Returns the process exit code: 1 when the run failed or was blocked, otherwise 0.</summary>
    public static int Run(Guid profileId, bool connected)
    {
        using var loop = new SingleThreadLoop();
        var code = 0;

        loop.Run(async () =>
        {
            // Passing loop.Post gives the model this loop as its dispatcher in place of the GUI's.
            var model = AppModel.CreateDefault(loop.Post, embedded: false);
            // With no window to show them, errors go to standard error.
            model.ErrorRaised += (title, message) => Console.Error.WriteLine($"{title}: {message}");
            model.LoadProfiles();

            var scheduler = new Scheduler(model);
            var outcome = await scheduler.RunIfDueAsync(profileId, connected, TimeSpan.FromSeconds(30));
            Console.WriteLine(outcome?.ToString() ?? "Nothing to do");

            // A finished run whose sync outcome failed also exits 1; a null outcome, printed as
            // "Nothing to do", exits 0.
            code = outcome is AppModel.ScheduledRunOutcome.Failed or AppModel.ScheduledRunOutcome.Blocked
                   || outcome is AppModel.ScheduledRunOutcome.Finished
                   {
                       Outcome: SyncRunOutcome.Failed
                   }
                ? 1
                : 0;
        });

        return code;
    }
}
