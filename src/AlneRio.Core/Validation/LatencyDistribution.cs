using AlneRio.Core.Domain;

namespace AlneRio.Core.Validation;

/// <summary>
/// Summary statistics for a set of durations in seconds.
/// </summary>
/// <remarks>
/// Equality here compares the six numbers; <see cref="Summary" /> formats them,
/// so the record holds no text of its own.
/// </remarks>
public sealed record LatencyDistribution
{
    public LatencyDistribution(IEnumerable<double> samples)
    {
        double[] sorted = [.. samples.Order()];
        SampleCount = sorted.Length;
        // With no samples every statistic stays 0, and Summary shows the no-samples text.
        if (sorted.Length == 0)
        {
            return;
        }

        MinimumSeconds = sorted[0];
        MaximumSeconds = sorted[^1];
        // For an even count this picks the upper middle value without averaging: for four samples,
        // index 2.
        MedianSeconds = sorted[sorted.Length / 2];
        // Index is the floor of n × 0.95. With 100 samples that is index 95, the 96th value; with
        // 10 it is index 9, the maximum; with 1 it is index 0.
        P95Seconds = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.95))];
        MeanSeconds = sorted.Average();
    }

    public int SampleCount { get; }

    public double MinimumSeconds { get; }

    public double MedianSeconds { get; }

    public double P95Seconds { get; }

    public double MaximumSeconds { get; }

    public double MeanSeconds { get; }

    /// <summary>
    /// One formatted line: sample count and the minimum, median, 95th-percentile
    /// and maximum latencies. Formatted at read time so a later language switch
    /// reformats earlier distributions.
    /// </summary>
    public string Summary =>
        SampleCount == 0
            ? Resources.Strings.Validation_NoSamples
            : string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.Strings.Validation_LatencySummary,
                SampleCount,
                Milliseconds(MinimumSeconds),
                Milliseconds(MedianSeconds),
                Milliseconds(P95Seconds),
                Milliseconds(MaximumSeconds));

    /// <summary>
    /// Three decimals in the current culture: 0.0015 s gives "1.500 ms", or "1,500 ms" where the
    /// decimal separator is a comma.
    /// </summary>
    private static string Milliseconds(double seconds) =>
        (seconds * 1000).ToString("0.000", System.Globalization.CultureInfo.CurrentCulture) + " ms";
}
