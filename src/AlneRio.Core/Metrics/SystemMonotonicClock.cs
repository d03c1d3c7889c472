using System.Diagnostics;

namespace AlneRio.Core.Metrics;

/// <summary>
/// <see cref="IMonotonicClock" /> backed by <see cref="Stopwatch" />.
/// </summary>
public sealed class SystemMonotonicClock : IMonotonicClock
{
    /// <summary>Shared instance; the clock holds no state.</summary>
    public static SystemMonotonicClock Shared { get; } = new();

    /// <inheritdoc />
    public double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}
