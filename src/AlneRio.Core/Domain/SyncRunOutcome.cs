namespace AlneRio.Core.Domain;

using AlneRio.Core.Resources;

public enum SyncRunOutcome
{
    Success,
    CompletedWithWarnings,
    Partial,
    Failed,
    Cancelled,
    NoChanges,
    InProgress,
}

/// <summary>
/// Failed and any value without its own arm, such as a number cast to the enum, fall through to the
/// Failed text.
/// </summary>
public static class SyncRunOutcomeText
{
    /// <summary>Localized outcome name ("Completed with warnings", "Cancelled"…),
    /// from the string table.</summary>
    public static string DisplayName(this SyncRunOutcome outcome) => outcome switch
    {
        SyncRunOutcome.Success => Strings.Outcome_Success,
        SyncRunOutcome.CompletedWithWarnings => Strings.Outcome_Warnings,
        SyncRunOutcome.Cancelled => Strings.Outcome_Cancelled,
        SyncRunOutcome.Partial => Strings.Outcome_Partial,
        SyncRunOutcome.NoChanges => Strings.Outcome_NoChanges,
        SyncRunOutcome.InProgress => Strings.Outcome_InProgress,
        _ => Strings.Outcome_Failed,
    };

    /// <summary>True for the outcomes that count as a run that finished its work.</summary>
    public static bool IsSuccessful(this SyncRunOutcome outcome) =>
        outcome is SyncRunOutcome.Success or SyncRunOutcome.CompletedWithWarnings;
}
