namespace AlneRio.Core.Metrics;

/// <summary>
/// A deterministic <see cref="IMonotonicClock" /> for tests: starts at zero
/// and advances only when asked. Thread-safe.
/// </summary>
public sealed class TestClock(double start = 0) : IMonotonicClock
{
    private readonly Lock _lock = new();
    private double _current = start;

    /// <inheritdoc />
    public double Now
    {
        get { using var held = _lock.EnterScope(); return _current; }
    }

    /// <summary>Moves forward by the given number of seconds.</summary>
    public void Advance(double seconds)
    {
        using var held = _lock.EnterScope();
        // The lock makes this read-modify-write atomic, so concurrent Advance calls never lose a
        // step, and reads of the double never see a torn value.
        _current += seconds;
    }

    /// <summary>Sets the clock to an absolute second value.</summary>
    public void Set(double seconds)
    {
        using var held = _lock.EnterScope();
        _current = seconds;
    }
}
