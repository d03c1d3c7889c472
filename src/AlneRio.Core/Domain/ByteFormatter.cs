/*
 * Turns byte counts, transfer rates and durations into short display strings. Format and
 * FormatRate handle values under 1024 themselves and pass larger ones to Scaled; the duration and
 * elapsed-time methods work directly on seconds.
 */
using System.Globalization;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>Formats byte counts the way the rest of the app reports sizes.</summary>
public static class ByteFormatter
{
    /// <summary>
    /// Index 0 is KB because Scaled divides by 1024 once before choosing a unit, and values beyond
    /// the PB range stay in PB with more digits.
    /// </summary>
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    public static string Format(long bytes)
    {
        // Byte counts from -1023 to 1023 show as plain bytes; everything else, sign included, goes
        // to Scaled.
        if (bytes is > -1024 and < 1024)
        {
            return string.Format(CultureInfo.CurrentCulture, Strings.Size_Bytes, bytes);
        }

        return Scaled(bytes, Units);
    }

    /// <summary>Formats a transfer rate, e.g. "12.8 MB/s".</summary>
    public static string FormatRate(double bytesPerSecond)
    {
        if (!double.IsFinite(bytesPerSecond) || bytesPerSecond <= 0)
        {
            return "0 B/s";
        }

        if (bytesPerSecond < 1024)
        {
            return $"{Math.Round(bytesPerSecond):0} B/s";
        }

        return Scaled(bytesPerSecond, Units) + "/s";
    }

    private static string Scaled(double value, string[] units)
    {
        var negative = value < 0;
        var magnitude = Math.Abs(value) / 1024;
        var unitIndex = 0;
        // Moving up at 1000 rather than 1024 keeps at most three integer digits: 1,024,000 bytes
        // is 1000 KB, so it shows as 0.97 MB.
        while (magnitude >= 1000 && unitIndex < units.Length - 1)
        {
            magnitude /= 1024;
            unitIndex++;
        }

        // Three significant figures: "987 MB", "12.8 MB", "1.23 GB".
        var text = magnitude switch
        {
            < 10 => (Math.Floor(magnitude * 100) / 100).ToString("0.00", CultureInfo.CurrentCulture),
            < 100 => (Math.Floor(magnitude * 10) / 10).ToString("0.0", CultureInfo.CurrentCulture),
            _ => Math.Floor(magnitude).ToString("0", CultureInfo.CurrentCulture),
        };

        // Flooring rather than rounding never overstates a size: 1,500,000,000 bytes is 1.397 GB
        // and prints as 1.39 GB.
        return (negative ? "-" : "") + text + " " + units[unitIndex];
    }

    /// <summary>
    /// Formats a time remaining with a prefix the UI can use directly:
    /// "Less than a minute", "About 3 minutes", "About 2 hours".
    /// </summary>
    public static string FormatDuration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            return Strings.Duration_Unknown;
        }

        if (seconds < 1)
        {
            return Strings.Duration_LessThanSecond;
        }
        if (seconds < 60)
        {
            return string.Format(Strings.Duration_Seconds, (int)Math.Round(seconds));
        }
        if (seconds < 90)
        {
            // "About 1 minutes" mid-transfer reads worse than one short label.
            return Strings.Duration_AboutMinute;
        }
        if (seconds < 3600)
        {
            // Math.Round rounds halves to even, so 150 seconds (2.5 minutes) shows as 2.
            var minutes = (int)Math.Round(seconds / 60);
            return string.Format(Strings.Duration_AboutMinutes, minutes);
        }

        // The rounded minute total is split into hours: 5400 seconds is 90 minutes, which is 1
        // hour and 30 minutes; 7200 seconds leaves remainder 0 and uses the hours-only form.
        var totalMinutes = (int)Math.Round(seconds / 60);
        var hours = totalMinutes / 60;
        var remainder = totalMinutes % 60;
        return remainder == 0
            ? string.Format(Strings.Duration_AboutHours, hours)
            : string.Format(Strings.Duration_AboutHoursMinutes, hours, remainder);
    }

    /// <summary>Formats an elapsed-time clock: "3:07", "1:02:44".</summary>
    public static string FormatElapsed(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            return "0:00";
        }

        // The cast drops fractions: 3764.9 seconds becomes 3764, which shows as 1:02:44.
        var total = (long)seconds;
        var hours = total / 3600;
        var minutes = (total % 3600) / 60;
        var secs = total % 60;

        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{secs:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes}:{secs:00}");
    }
}
