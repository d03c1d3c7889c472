using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Logging;
using AlneRio.Core.Persistence;
using AlneRio.Core.Planning;
using AlneRio.Resources;

namespace AlneRio.Shell;

/// <summary>
/// The program's profiles and its one way to run a profile, shared by the window and the unattended run.
/// A plan the safety gate holds back ends as <see cref="ScheduledRunOutcome.Blocked"/> unless the window's confirmation satisfies it.
/// </summary>
/// <param name="post">Runs an action on the caller's loop; errors reach <see cref="ErrorRaised"/> through it.</param>
/// <param name="embedded">True inside the desktop window, false for the unattended run.</param>
/// <param name="stagingRoot">The coordinator's staging root; null for its default.</param>
public sealed class AppModel(Action<Action> post, bool embedded, JsonProfileStore store, RunLogStore runLog, string? stagingRoot = null)
{
    /// <summary>
    /// One coordinator per model, so every run of this model shares it and the run log.
    /// </summary>
    private readonly SyncCoordinator _coordinator = new(runLog: runLog, stagingRoot: stagingRoot);
    private List<SyncProfile> _profiles = [];

    /// <summary>The model on the per-user profiles file and run history.</summary>
    public static AppModel CreateDefault(Action<Action> post, bool embedded) =>
        new(post, embedded, new JsonProfileStore(), new RunLogStore());

    public bool Embedded => embedded;

    /// <summary>A title and a message for the user.</summary>
    public event Action<string, string>? ErrorRaised;

    public IReadOnlyList<SyncProfile> Profiles => _profiles;

    /// <summary>The latest run started, until a new one starts.</summary>
    public Task<ScheduledRunOutcome>? Running { get; private set; }

    /// <summary>Reads the profiles; an unreadable file is reported through <see cref="ErrorRaised"/>.</summary>
    public void LoadProfiles()
    {
        try
        {
            // On failure _profiles keeps its previous contents, which start out empty.
            _profiles = [.. store.LoadAll()];
        }
        catch (SyncException e)
        {
            Raise(Strings.Profiles_ErrorTitle, e.Error.Message);
        }
    }

    /// <summary>Analyzes the profile off the loop, runs the plan unless the safety gate holds it back, and saves the profile's last run.</summary>
    /// <param name="confirmation">What the user confirmed in the window; the unattended run confirms nothing.</param>
    public Task<ScheduledRunOutcome> RunAsync(SyncProfile profile, SyncCoordinator.Confirmation? confirmation = null) =>
        Running = RunCoreAsync(profile, confirmation ?? SyncCoordinator.Confirmation.None);

    private async Task<ScheduledRunOutcome> RunCoreAsync(SyncProfile profile, SyncCoordinator.Confirmation confirmation)
    {
        SyncRunResult result;
        DateTimeOffset analyzedAt;
        try
        {
            // Task.Run keeps the analysis off the caller's loop. The await then resumes through
            // the caller's synchronization context when there is one.
            var analysis = await Task.Run(() => _coordinator.AnalyzeAsync(profile, null, _ => { }, CancellationToken.None));
            // Taken after the analysis ends, not when it starts.
            analyzedAt = DateTimeOffset.Now;
            var decision = analysis.Decision;
            // Blockers always stop the run. Concerns stop it only when the decision requires
            // confirmation and this confirmation does not satisfy it (&& binds tighter than ||).
            if (decision.Blockers.Count > 0 || decision.RequiresConfirmation && !confirmation.IsSatisfying(decision))
            {
                // Blocker messages come first, then each concern as "title: detail".
                return new ScheduledRunOutcome.Blocked(
                    [.. decision.Blockers.Select(b => b.Message), .. decision.Concerns.Select(c => $"{c.Title}: {c.Detail}")], decision);
            }
            result = await _coordinator.ExecuteAsync(analysis, profile, confirmation, Guid.NewGuid(), null, CancellationToken.None);
        }
        catch (SyncException e)
        {
            // A failed analysis or execution returns before the profile is touched, so nothing
            // about it is recorded or saved.
            return new ScheduledRunOutcome.Failed(e.Error.Message);
        }

        // Only an executed run reaches here; blocked and failed runs leave the last-run fields as
        // they were.
        profile.LastAnalysisDate = analyzedAt;
        profile.LastSyncDate = result.FinishedAt;
        profile.LastResult = result.Outcome;
        profile.LastBytesTransferred = result.BytesTransferred;
        profile.LastFilesTransferred = result.TotalFilesTransferred;
        profile.LastRunId = result.Id;
        try
        {
            // The whole list is saved, so the changes above reach the file only when profile is an
            // element of _profiles.
            store.Save(_profiles);
        }
        catch (SyncException e)
        {
            // A save failure is reported, but the run still ends as Finished.
            Raise(Strings.Profiles_SaveErrorTitle, e.Error.Message);
        }
        return new ScheduledRunOutcome.Finished(result.Outcome, result.Headline, result.LogFilePath);
    }

    /// <summary>
    /// Posting moves the event onto the caller's loop, so handlers can touch the UI.
    /// </summary>
    private void Raise(string title, string message) => post(() => ErrorRaised?.Invoke(title, message));

    /// <summary>How a run ended; its text is what the unattended run prints.</summary>
    public abstract record ScheduledRunOutcome
    {
        public sealed record Finished(SyncRunOutcome Outcome, string Headline, string? LogFilePath) : ScheduledRunOutcome
        {
            public override string ToString() => string.Format(Strings.Run_Finished, Headline);
        }

        /// <summary>The safety gate's blockers and concerns, which no confirmation satisfied.</summary>
        public sealed record Blocked(IReadOnlyList<string> Reasons, SafetyGate.Decision Decision) : ScheduledRunOutcome
        {
            public override string ToString() => string.Format(Strings.Run_Blocked, string.Join(" ", Reasons));
        }

        public sealed record Failed(string Message) : ScheduledRunOutcome
        {
            public override string ToString() => string.Format(Strings.Run_Failed, Message);
        }
    }
}
