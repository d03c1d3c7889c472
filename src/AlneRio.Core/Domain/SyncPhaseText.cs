/*
 * Maps sync phases to localized display text and tells which phases end a run, so callers can show
 * a phase's progress label and decide whether a run has finished.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// Text helpers for <see cref="SyncPhase"/>.
/// </summary>
public static class SyncPhaseText
{
    /// <summary>
    /// Cancelled borrows the cancelled-outcome string, and the discard arm gives the failed-outcome
    /// string to Failed and to any unlisted or out-of-range value.
    /// </summary>
    public static string DisplayName(this SyncPhase phase) => phase switch
    {
        SyncPhase.Idle => Strings.Phase_Idle,
        SyncPhase.Validating => Strings.Phase_Validating,
        SyncPhase.ScanningSource => Strings.Phase_ScanningSource,
        SyncPhase.ScanningDestination => Strings.Phase_ScanningDestination,
        SyncPhase.Planning => Strings.Phase_Planning,
        SyncPhase.AwaitingConfirmation => Strings.Phase_AwaitingConfirmation,
        SyncPhase.CreatingDirectories => Strings.Phase_CreatingFolders,
        SyncPhase.Copying => Strings.Phase_Copying,
        SyncPhase.Verifying => Strings.Phase_Verifying,
        SyncPhase.Archiving => Strings.Phase_Archiving,
        SyncPhase.Finishing => Strings.Phase_Finishing,
        SyncPhase.Completed => Strings.Phase_Completed,
        SyncPhase.Cancelled => Strings.Outcome_Cancelled,
        _ => Strings.Outcome_Failed,
    };

    /// <summary>
    /// Only Completed, Cancelled and Failed count as terminal, so AwaitingConfirmation, although
    /// paused, is still an unfinished run.
    /// </summary>
    public static bool IsTerminal(this SyncPhase phase) =>
        phase is SyncPhase.Completed or SyncPhase.Cancelled or SyncPhase.Failed;
}
