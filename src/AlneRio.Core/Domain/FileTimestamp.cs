/*
 * Stores file times as 100 ns ticks counted from the FILETIME epoch in UTC, and converts them to
 * and from DateTime and Unix seconds plus nanoseconds. Conversions in and out clamp instead of
 * throwing, while comparisons always use the raw tick count.
 */
namespace AlneRio.Core.Domain;

// Timestamp stored at 100 ns resolution. Ticks use the FILETIME epoch (UTC) for exact storage.
public readonly record struct FileTimestamp(long Ticks) : IComparable<FileTimestamp>
{
    /// <summary>
    /// The largest tick count DateTime can hold on this epoch; ToDateTimeUtc clamps above it so
    /// FromFileTimeUtc never receives a value it rejects.
    /// </summary>
    private static readonly long LastDateTime = DateTime.MaxValue.Ticks - new DateTime(1601, 1, 1).Ticks;
    /// <summary>
    /// Seconds between the FILETIME and Unix epochs; FromUnix adds it and ToUnix subtracts it.
    /// </summary>
    private const long EpochSeconds = 11_644_473_600;

    public const long TicksPerSecond = 10_000_000;
    public const long TicksPerMicrosecond = 10;

    public static FileTimestamp FromDateTime(DateTime value) => new(value.ToFileTimeUtc());

    public static FileTimestamp FromUnix(long seconds, long nanoseconds)
    {
        // Done in 128 bits: a corrupt enumerator reporting a huge mtime would otherwise overflow.
        var ticks = (Int128)seconds * TicksPerSecond + (Int128)EpochSeconds * TicksPerSecond
                    + (Int128)(nanoseconds / 100);
        // Times before the FILETIME epoch clamp to 0. For example, seconds = 0 and nanoseconds = 0
        // give 116444736000000000 ticks, which is not clamped.
        if (ticks < 0) return new FileTimestamp(0);
        return new FileTimestamp(ticks > long.MaxValue ? long.MaxValue : (long)ticks);
    }

    /// <summary>
    /// Truncating division: Ticks 116444736000000005 yields (0, 500), with the 5 leftover ticks
    /// becoming 500 ns.
    /// </summary>
    public (long Seconds, long Nanoseconds) ToUnix() =>
        (Math.DivRem(Ticks, TicksPerSecond, out var rem) - EpochSeconds, rem * 100);

    public DateTime ToDateTimeUtc() => Ticks > LastDateTime
        ? DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc)
        : DateTime.FromFileTimeUtc(Math.Max(0, Ticks));

    public DateTime ToLocalTime() => ToDateTimeUtc().ToLocalTime();

    /// <summary>Absolute distance between two timestamps; saturates rather than overflowing.</summary>
    public long TicksApart(FileTimestamp other)
    {
        // Widened so that a difference such as long.MaxValue minus a negative tick count cannot
        // overflow before it saturates.
        var delta = (Int128)Ticks - other.Ticks;
        if (delta < 0) delta = -delta;
        return delta > long.MaxValue ? long.MaxValue : (long)delta;
    }

    public int CompareTo(FileTimestamp other) => Ticks.CompareTo(other.Ticks);

    public static bool operator <(FileTimestamp left, FileTimestamp right) => left.Ticks < right.Ticks;
    public static bool operator >(FileTimestamp left, FileTimestamp right) => left.Ticks > right.Ticks;
    public static bool operator <=(FileTimestamp left, FileTimestamp right) => left.Ticks <= right.Ticks;
    public static bool operator >=(FileTimestamp left, FileTimestamp right) => left.Ticks >= right.Ticks;
}
