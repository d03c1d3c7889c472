using System.Globalization;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Recovery;

/// <summary>What partial-file discovery found, organized for the recovery card.</summary>
public sealed class PartialFileSummary
{
    /// <summary>An empty summary, held once. <see cref="HasAnything"/> is false and the recovery card is simply hidden.</summary>
    public static PartialFileSummary Empty { get; } = new([]);

    /// <summary>
    /// The list is kept as given. Every count, sum and filter below reads it live.
    /// </summary>
    public PartialFileSummary(IReadOnlyList<PartialFileRecord> records)
    {
        Records = records;
    }

    /// <summary>Every partial copy file found, whatever its classification.</summary>
    public IReadOnlyList<PartialFileRecord> Records { get; }

    public int TotalCount => Records.Count;

    /// <summary>
    /// Adds every record, whatever its classification, unlike ReclaimableBytes.
    /// </summary>
    public long TotalBytes => Records.Sum(record => record.SizeBytes);

    /// <summary>Stale with no live run behind them - the only files cleanup is offered for.</summary>
    public IReadOnlyList<PartialFileRecord> OldOrphans =>
        [.. Records.Where(record => record.Classification == PartialFileClassification.OldOrphan)];

    /// <summary>Partial files still within the recency threshold: possibly a live run outside this app that this app cannot see. Counted, never offered.</summary>
    public IReadOnlyList<PartialFileRecord> RecentOrphans =>
        [.. Records.Where(record => record.Classification == PartialFileClassification.RecentOrphan)];

    /// <summary>The bytes cleanup would actually free - old orphans only.</summary>
    public long ReclaimableBytes => OldOrphans.Sum(record => record.SizeBytes);

    /// <summary>False when nothing was found, which is the common case - the recovery card is hidden then, not shown empty.</summary>
    public bool HasAnything => Records.Count > 0;

    /// <summary>
    /// The text depends on whether any old orphans exist. Old orphans are filtered again on each
    /// access, and this getter does it twice (once for the count, once for the bytes).
    /// </summary>
    public string Headline
    {
        get
        {
            if (!HasAnything)
            {
                return Strings.Recovery_None;
            }

            // Counts use the current culture's grouping, e.g. 1234 shows as "1,234" under en-US.
            string total = TotalCount.ToString("N0", CultureInfo.CurrentCulture);
            string totalSize = ByteFormatter.Format(TotalBytes);
            // Zero picks the plain headline, so the text never reads "0 of these".
            int orphanCount = OldOrphans.Count;

            // "X of these" is the important distinction: everything found is shown, but only some of it is offered.
            return orphanCount == 0
                ? string.Format(Strings.Recovery_Headline, total, totalSize)
                : string.Format(
                    Strings.Recovery_HeadlineReclaimable,
                    total,
                    totalSize,
                    orphanCount.ToString("N0", CultureInfo.CurrentCulture),
                    ByteFormatter.Format(ReclaimableBytes));
        }
    }
}
