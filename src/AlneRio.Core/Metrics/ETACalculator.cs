namespace AlneRio.Core.Metrics;

/// <summary>
/// Estimated time remaining for an in-progress sync operation, as an exponential moving average of recently
/// observed throughput applied to the work still to do.
/// </summary>
/// <remarks>
/// Beyond the smoothing weight and warm-up bounds, the displayed estimate may not grow by more than
/// <see cref="MaximumGrowthFactor"/> over the last value actually shown, so a sudden drop in the observed
/// rate does not make the number jump.
/// </remarks>
public sealed record ETACalculator
{
    /// <summary>Smoothing weight applied to a new sample: <c>factor * new + (1 - factor) * old</c>.</summary>
    public double SmoothingFactor { get; init; } = 0.15;

    /// <summary>Minimum samples, and minimum seconds, before any estimate is produced at all.</summary>
    public int WarmUpSampleCount { get; init; } = 4;
    /// <summary>Minimum seconds, and minimum samples, before any estimate is produced at all.</summary>
    public double WarmUpSeconds { get; init; } = 1.5;

    /// <summary>
    /// Limits how far the displayed estimate may grow between consecutive updates, as a multiple of the last
    /// value actually shown.
    /// </summary>
    public double MaximumGrowthFactor { get; init; } = 1.5;

    /// <summary>Blends one sample into the calculator's running state.</summary>
    /// <param name="state">The per-operation state being updated.</param>
    /// <param name="bytesInInterval">Bytes transferred since the previous sample.</param>
    /// <param name="filesCompletedInInterval">Files completed since the previous sample.</param>
    /// <param name="intervalSeconds">Elapsed seconds represented by this sample.</param>
    /// <param name="totalElapsedSeconds">Total elapsed seconds across the whole operation.</param>
    public void Ingest(State state, long bytesInInterval, int filesCompletedInInterval, double intervalSeconds, double totalElapsedSeconds)
    {
        // A zero or negative interval would divide by zero or give a negative rate. It is dropped
        // whole, so elapsed time and sample counts stay unchanged.
        if (intervalSeconds <= 0)
        {
            return;
        }
        state.SetElapsed(totalElapsedSeconds);
        state.RecordByteRate(bytesInInterval / intervalSeconds, SmoothingFactor);
        // Once files have begun to finish, an interval in which none did counts too.
        if (filesCompletedInInterval > 0 || state.FileRateSampleCount > 0)
        {
            state.RecordFileRate(filesCompletedInInterval / intervalSeconds, SmoothingFactor);
        }
    }

    /// <summary>
    /// Estimates seconds remaining for the given remaining-work figures, or <see langword="null"/> while the
    /// calculator is still warming up.
    /// </summary>
    /// <param name="state">The per-operation state being read.</param>
    /// <param name="remainingBytes">Bytes still to transfer.</param>
    /// <param name="remainingFiles">Files still to transfer.</param>
    public double? Estimate(State state, long remainingBytes, int remainingFiles)
    {
        if (remainingBytes <= 0 && remainingFiles <= 0)
        {
            // Reporting zero turns off the growth cap for any later estimate, because the cap
            // needs a positive previous value.
            state.SetReportedEta(0);
            return 0;
        }
        // Both thresholds must be met. Only byte-rate samples count toward SampleCount.
        if (state.SampleCount < WarmUpSampleCount || state.ElapsedSeconds < WarmUpSeconds)
        {
            // Null results leave LastReportedEta unchanged, so the cap still refers to the last
            // value shown.
            return null;
        }
        // A rate of 1 B/s or less counts as no rate, which keeps the forecast from becoming
        // absurdly large.
        var hasBytes = state.SmoothedBytesPerSecond > 1;
        var usesFilesPerSecond = state.SmoothedFilesPerSecond > 0.0001;
        if (!hasBytes && !usesFilesPerSecond)
        {
            return null;
        }
        var seconds = 0d;
        // The larger of the byte-based and file-based forecasts wins.
        if (remainingBytes > 0)
        {
            if (!hasBytes)
            {
                // A file-only forecast would under-predict the remaining bytes.
                // Stay in the warming state until a byte-rate observation arrives or the work completes.
                return null;
            }
            seconds = Math.Max(seconds, remainingBytes / state.SmoothedBytesPerSecond);
        }
        if (remainingFiles > 0 && usesFilesPerSecond)
        {
            // Without a file rate, the remaining files add nothing to the forecast.
            seconds = Math.Max(seconds, remainingFiles / state.SmoothedFilesPerSecond);
        }
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            // Non-finite or negative forecasts are withheld rather than shown.
            return null;
        }
        if (state.LastReportedEta is { } previous && previous > 0)
        {
            // Bound the growth over the last value shown.
            seconds = Math.Min(seconds, previous * MaximumGrowthFactor);
        }
        // The capped value is stored, so the next cap is measured against what was shown, not the
        // raw forecast.
        state.SetReportedEta(seconds);
        return seconds;
    }

    /// <summary>
    /// Mutable per-operation state. One state per operation run, shared across every interval ingested for
    /// that run.
    /// </summary>
    public sealed class State
    {
        /// <summary>The running exponential moving average of observed bytes/second.</summary>
        public double SmoothedBytesPerSecond { get; private set; }

        /// <summary>The running exponential moving average of observed files/second.</summary>
        public double SmoothedFilesPerSecond { get; private set; }

        /// <summary>Number of throughput samples ingested so far.</summary>
        public int SampleCount { get; private set; }

        /// <summary>Number of file-completion-rate samples observed so far.</summary>
        public int FileRateSampleCount { get; private set; }

        /// <summary>Total elapsed seconds across the whole operation at the time of the most recent sample.</summary>
        public double ElapsedSeconds { get; private set; }

        /// <summary>The most recent estimate actually produced and shown, or <see langword="null"/> before any.</summary>
        public double? LastReportedEta { get; private set; }

        /// <summary>
        /// Fixed per-file overhead, in seconds — the reciprocal of the smoothed files/second rate.
        /// </summary>
        public double PerFileOverheadSeconds => SmoothedFilesPerSecond > 0 ? 1.0 / SmoothedFilesPerSecond : 0;

        internal void RecordByteRate(double rate, double factor)
        {
            // The first sample seeds the average directly. Blending it with the initial zero would
            // understate the rate: a first 1000 B/s with factor 0.15 would read as 150 B/s.
            SmoothedBytesPerSecond = SampleCount == 0 ? rate : factor * rate + (1 - factor) * SmoothedBytesPerSecond;
            SampleCount++;
        }

        internal void RecordFileRate(double rate, double factor)
        {
            // Seeded from the first file sample, for the same reason as the byte rate.
            SmoothedFilesPerSecond = FileRateSampleCount == 0 ? rate : factor * rate + (1 - factor) * SmoothedFilesPerSecond;
            FileRateSampleCount++;
        }

        internal void SetElapsed(double seconds) => ElapsedSeconds = seconds;

        internal void SetReportedEta(double? value) => LastReportedEta = value;
    }
}
