using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Planning;

/// <summary>
/// Converts a <see cref="SyncPlan"/> into the decision the user actually sees for a
/// live sync: blockers that can never be overridden, and concerns that require an
/// explicit typed acknowledgement before execution. Pure, deterministic, and usable
/// from any UI toolkit — no presentation detail lives here.
///
/// Policy being enforced:
///
///  * **Space** — if the whole peak requirement cannot fit, the sync does not start.
///    That is a hard block, never behind a flag: a sync that promises remote copies
///    it cannot complete because it ran the source volume dry is the worst possible
///    outcome for this product.
///  * **Online-only** — when the library volume itself is space-critical and the
///    sync will have to download working files, that needs its own acknowledgement
///    (a distinct prompt).
///  * **Archive volume** — every archive, restore and delete of an existing copy is
///    surfaced as a first-class summary. The user must know "2,400 files / 180 GB
///    will be replaced" before Archive mode does it, and must say the word.
///  * **Empty source under mirror** — a plan whose source scan produced zero items
///    while the destination is not empty would archive the entire destination —
///    nearly always a mistake (an unmounted drive, a wrong path) rather than intent.
///    Under Mirror this needs the typed confirmation, since it is exactly the
///    intent-mistake scenario Mirror exists to protect against.
///  * **Empty destination** is **not** gated. A fresh library or a brand-new render
///    folder has no copies to archive to begin with, so Mirror and Archive produce a
///    structurally identical plan — everything to download, nothing archivable — and
///    must both be selectable. The gate keys on what will actually be removed, not
///    merely on what currently exists.
///  * **Incomplete source scan** is a distinct concern from an empty one: a
///    non-empty scan can still have errors that mean some items were never
///    classified, so the plan's quantities are lower bounds rather than exact, and
///    the sync must not proceed without saying so.
/// </summary>
public sealed class SafetyGate
{
    public SafetyGate(SafetyThresholds thresholds)
    {
        Thresholds = thresholds;
    }

    public SafetyThresholds Thresholds { get; }

    /// <summary>The exact phrase the user must type to authorise archive / overwriting restores.</summary>
    public const string TypedConfirmationPhrase = "ARCHIVE";

    public Decision Evaluate(SyncPlan plan)
    {
        var blockers = new List<SyncError>();
        var concerns = new List<Concern>();
        var summary = plan.Summary;

        // ---- Space -------------------------------------------------------------
        long peak = summary.EstimatedPeakSpaceRequired(plan.ArchiveIsOnDestinationVolume);
        // The margin is a fraction of the peak with a floor. With 0.1 and a 1 GB minimum, a 5 GB
        // peak gets 1 GB and a 50 GB peak gets 5 GB.
        long margin = Math.Max(
            (long)(peak * Thresholds.FreeSpaceSafetyMarginFraction),
            Thresholds.FreeSpaceSafetyMarginMinimum);

        // With nothing to write and nothing to archive, there is no space check at all, even on a
        // full volume.
        if (peak > 0 || summary.ItemsToArchive > 0)
        {
            // Falling short of the peak is a hard blocker; being within the margin is only
            // advisory. With a 10 GB peak and a 1 GB margin, 9 GB free blocks and 10.5 GB warns.
            if (plan.DestinationFreeBytes < peak)
            {
                blockers.Add(new SyncError.InsufficientDestinationSpace(peak, plan.DestinationFreeBytes));
            }
            else if (plan.DestinationFreeBytes < peak + margin)
            {
                concerns.Add(new Concern(
                    id: "free-space-tight",
                    severity: Severity.Advisory,
                    title: Strings.Gate_SpaceTightTitle,
                    detail: string.Format(Strings.Gate_SpaceTightDetail,
                        ByteFormatter.Format(peak), ByteFormatter.Format(plan.DestinationFreeBytes), ByteFormatter.Format(margin))));
            }
        }

        // Skipped when the source's free space is unknown.
        if (summary.BytesToDownload > 0 && plan.SourceFreeBytes is { } sourceFree)
        {
            // On one volume, downloads and the peak draw on the same free space. Downloading 4 GB
            // with a 10 GB peak needs 14 GB of destination free space.
            long sourceNeed = summary.BytesToDownload + (plan.IsSameVolume ? peak : 0);
            long sourceAvailable = plan.IsSameVolume ? plan.DestinationFreeBytes : sourceFree;
            if (sourceAvailable < sourceNeed)
            {
                concerns.Add(new Concern(
                    id: "online-only-space",
                    severity: Severity.Advisory,
                    title: Strings.Gate_DownloadSpaceTitle,
                    detail: string.Format(Strings.Gate_DownloadSpaceDetail,
                        ByteFormatter.Format(summary.BytesToDownload), ByteFormatter.Format(sourceAvailable))));
            }
        }

        // ---- Archive volume impact (surfaced even in Copy, so never hidden) -----
        int archive = summary.ItemsToArchive;
        if (archive > 0)
        {
            int scanned = summary.TotalDestinationItemsScanned;
            // Zero items scanned gives a fraction of 0, so the fraction check cannot fire. 2,400
            // of 10,000 gives 0.24.
            double fraction = scanned > 0 ? (double)archive / scanned : 0;

            bool overCount = archive > Thresholds.MaxItemsBeforeWarning;
            bool overFraction = fraction > Thresholds.MaxFractionBeforeWarning;
            bool overBytes = summary.BytesToArchive > Thresholds.MaxBytesBeforeWarning;

            // Each threshold is checked independently and adds its own Severe concern. archive-any
            // appears only when none fire, so any archive yields at least one concern.
            if (overCount)
            {
                concerns.Add(new Concern(
                    id: "archive-count",
                    severity: Severity.Severe,
                    title: string.Format(Strings.Gate_ArchiveCountTitle, archive),
                    detail: string.Format(Strings.Gate_ArchiveCountDetail, Thresholds.MaxItemsBeforeWarning)));
            }
            if (overFraction)
            {
                concerns.Add(new Concern(
                    id: "archive-fraction",
                    severity: Severity.Severe,
                    title: string.Format(Strings.Gate_ArchiveFractionTitle, PercentText(fraction)),
                    detail: string.Format(Strings.Gate_ArchiveFractionDetail, archive, scanned)));
            }
            if (overBytes)
            {
                concerns.Add(new Concern(
                    id: "archive-bytes",
                    severity: Severity.Severe,
                    title: string.Format(Strings.Gate_ArchiveBytesTitle, ByteFormatter.Format(summary.BytesToArchive)),
                    detail: string.Format(Strings.Gate_ArchiveBytesDetail, ByteFormatter.Format(Thresholds.MaxBytesBeforeWarning))));
            }
            if (!overCount && !overFraction && !overBytes)
            {
                concerns.Add(new Concern(
                    id: "archive-any",
                    severity: Severity.Advisory,
                    title: string.Format(Strings.Gate_ArchiveAnyTitle, archive),
                    detail: Strings.Gate_ArchiveAnyDetail));
            }
        }

        // ---- Suspicious shapes ---------------------------------------------------
        // An empty source probably means an unmounted volume or a wrong path — but
        // only matters when there is actually something to remove. An empty
        // destination cannot archive anything, so there is no data at risk.
        if (summary.TotalSourceItemsScanned == 0 && summary.TotalDestinationItemsScanned > 0)
        {
            // Only Mirror makes this Severe and so demands the typed phrase. Other modes get an
            // advisory.
            concerns.Add(plan.Mode == SyncMode.Mirror
                ? new Concern(
                    id: "empty-source-mirror",
                    severity: Severity.Severe,
                    title: Strings.Gate_EmptySourceTitle,
                    detail: string.Format(Strings.Gate_EmptySourceMirrorDetail, summary.TotalDestinationItemsScanned))
                : new Concern(
                    id: "empty-source",
                    severity: Severity.Advisory,
                    title: Strings.Gate_EmptySourceTitle,
                    detail: Strings.Gate_EmptySourceDetail));
        }

        // Scan errors need only acknowledgement, never the typed phrase.
        if (summary.ErrorCount > 0)
        {
            concerns.Add(new Concern(
                id: "plan-errors",
                severity: Severity.Advisory,
                title: string.Format(Strings.Gate_PlanErrorsTitle, summary.ErrorCount),
                detail: Strings.Gate_PlanErrorsDetail));
        }

        // ---- Volume identity ---------------------------------------------------
        var unverifiableWarnings = plan.Warnings
            .Where(w => w.Category == SyncWarning.WarningCategory.VolumeIdentityUnverifiable)
            .ToList();
        if (unverifiableWarnings.Count > 0)
        {
            // All unverifiable-volume warnings fold into one concern, so one acknowledgement
            // covers them all.
            concerns.Add(new Concern(
                id: "volume-unverifiable",
                severity: plan.Mode == SyncMode.Mirror
                    ? Severity.Severe
                    : Severity.Advisory,
                title: Strings.Gate_VolumeUnverifiableTitle,
                detail: string.Join(" ", unverifiableWarnings.Select(w => w.Message))));
        }

        return new Decision(blockers, concerns);
    }

    /// <summary>
    /// Whole percent from 10% up, one decimal below. For example, 0.24 shows as about 24 % and
    /// 0.042 as 4.2 %, with symbol placement from the current culture.
    /// </summary>
    private static string PercentText(double fraction) =>
        fraction.ToString(fraction * 100 >= 10 ? "P0" : "P1", System.Globalization.CultureInfo.CurrentCulture);

    public enum Severity
    {
        /// <summary>Worth showing, never worth blocking on its own.</summary>
        Advisory,
        /// <summary>
        /// Destructive, large, or suspicious — requires the typed <see cref="TypedConfirmationPhrase"/>
        /// phrase in addition to acknowledgement.
        /// </summary>
        Severe
    }

    public sealed record Concern
    {
        /// <summary>
        /// Id is what IsSatisfiedBy matches acknowledgements against, so changing one changes what
        /// callers must pass.
        /// </summary>
        public Concern(string id, Severity severity, string title, string detail) =>
            (Id, Severity, Title, Detail) = (id, severity, title, detail);

        public string Id { get; }
        public Severity Severity { get; }
        public string Title { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Record equality on these lists compares references, not contents.
    /// </summary>
    public sealed record Decision(List<SyncError> Blockers, List<Concern> Concerns)
    {
        public bool IsBlocked => Blockers.Count > 0;

        /// <summary>
        /// Any concern, advisory or severe, needs acknowledgement.
        /// </summary>
        public bool RequiresConfirmation => Concerns.Count > 0;

        public bool RequiresTypedConfirmation => Concerns.Any(c => c.Severity == Severity.Severe);

        /// <summary>
        /// Whether the user has satisfied everything this decision asks of them.
        /// </summary>
        public bool IsSatisfiedBy(
            IReadOnlyCollection<string> acknowledgedConcernIds,
            string? typedPhrase)
        {
            // Every concern id must be present, and extra ids are ignored; with no concerns this
            // passes. Blockers are not checked here, so IsBlocked must be tested separately.
            if (!Concerns.All(c => acknowledgedConcernIds.Contains(c.Id)))
            {
                return false;
            }
            if (!RequiresTypedConfirmation)
            {
                return true;
            }
            // The phrase is trimmed and compared case-insensitively, so " archive " passes; a null
            // phrase fails.
            return string.Equals(
                typedPhrase?.Trim(),
                TypedConfirmationPhrase,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
