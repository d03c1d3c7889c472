namespace AlneRio.Core.Metrics;

/// <summary>A clock that only moves forward, in seconds from an arbitrary origin.</summary>
public interface IMonotonicClock
{
    /// <summary>
    /// Only differences between readings mean anything; a single reading has no fixed origin.
    /// </summary>
    double Now { get; }
}
