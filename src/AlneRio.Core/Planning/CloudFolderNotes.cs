using System.Collections.Generic;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Planning;

/// <summary>
/// One line of plain-language commentary about a cloud-backed folder involved in a session - localized text, resolved
/// at the moment the notes are built.
/// </summary>
/// <param name="Id">Stable within one set of notes, so the window that lays them out can key a row by it.</param>
/// <param name="Title">The note's own heading, naming which folder it is about.</param>
/// <param name="Lines">Its body, already split into lines.</param>
public sealed record PlanNote(string Id, string Title, IReadOnlyList<string> Lines);

/// <summary>
/// The plain-language commentary this app shows about cloud-backed source/destination folders. Each cloud folder
/// (if any) gets its own note, since what a *source* needs from the provider is not what a *destination's* folder
/// implies, even though both are touched by the same sync.
/// </summary>
public static class CloudFolderNotes
{
    /// <summary>Every cloud-backed folder in <paramref name="plan"/>, source first.</summary>
    public static IReadOnlyList<PlanNote> CloudNotes(this SyncPlan plan)
    {
        // Source note comes before destination note. With neither folder cloud-backed the list is
        // empty.
        List<PlanNote> notes = [];

        if (plan.SourceCloud is { } source)
        {
            // The Ids are fixed strings, and each note is added at most once, so they stay unique
            // within one set.
            notes.Add(new PlanNote(
                "cloud-source",
                string.Format(Strings.CloudNote_SourceTitle, source.DisplayName),
                SourceLines(plan)));
        }

        if (plan.DestinationCloud is { } destination)
        {
            notes.Add(new PlanNote(
                "cloud-destination",
                string.Format(Strings.CloudNote_DestinationTitle, destination.DisplayName),
                DestinationLines(plan)));
        }

        return notes;
    }

    private static List<string> SourceLines(SyncPlan plan)
    {
        SyncPlanSummary summary = plan.Summary;
        List<string> lines = [];

        // Zero counts add no line. With a cloud destination and a non-mirror mode, this note's
        // Lines can end up empty.
        if (summary.FilesToDownload > 0)
        {
            lines.Add(string.Format(
                Strings.CloudNote_Downloads,
                summary.FilesToDownload,
                ByteFormatter.Format(summary.BytesToDownload)));
        }

        if (summary.FilesSkippedOnlineOnly > 0)
        {
            lines.Add(string.Format(
                Strings.CloudNote_Skipped,
                summary.FilesSkippedOnlineOnly,
                ByteFormatter.Format(summary.BytesSkippedOnlineOnly)));
        }

        if (summary.OnlineOnlyFilesUnchanged > 0)
        {
            lines.Add(string.Format(Strings.CloudNote_Unchanged, summary.OnlineOnlyFilesUnchanged));
        }

        if (plan.Mode == SyncMode.Mirror)
        {
            lines.Add(Strings.CloudNote_MirrorSource);
        }

        // The tolerance line appears exactly once per set of notes: in the destination note if
        // there is one, otherwise here.
        if (plan.DestinationCloud is null)
        {
            // A destination that is not cloud-backed gets no note of its own, so the tolerance line goes here.
            lines.Add(Strings.CloudNote_Tolerance);
        }

        return lines;
    }

    private static List<string> DestinationLines(SyncPlan plan)
    {
        // These three lines are always present, in this order. The third depends only on whether a
        // staging directory is set.
        List<string> lines =
        [
            Strings.CloudNote_Upload,
            Strings.CloudNote_Durability,
            plan.StagingDirectory is not null ? Strings.CloudNote_StagedOutside : Strings.CloudNote_StagedBeside,
        ];

        if (plan.Mode == SyncMode.Mirror)
        {
            lines.Add(Strings.CloudNote_Archive);
        }

        if (plan.Summary.DestinationOnlineOnlyFiles > 0)
        {
            lines.Add(string.Format(Strings.CloudNote_DestinationOnlineOnly, plan.Summary.DestinationOnlineOnlyFiles));
        }

        // This line always closes the destination note, after any mirror or online-only lines.
        lines.Add(Strings.CloudNote_Tolerance);
        return lines;
    }
}
