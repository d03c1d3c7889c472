using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace AlneRio.Core.Domain;

/// <summary>What the outcome of a plan run was.</summary>
public sealed record SyncRunResult
{
    /// <summary>Unique run Id (equals the run log's file stem).</summary>
    public required Guid Id { get; init; }

    public required Guid ProfileId { get; init; }

    /// <summary>The plan this run executed; null when the run could not build one.</summary>
    public Guid? PlanId { get; init; }

    public required SyncMode Mode { get; init; }

    public required SyncRunOutcome Outcome { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public required DateTimeOffset FinishedAt { get; init; }

    public double DurationSeconds { get; init; }

    public int FilesCopied { get; init; }

    public int FilesUpdated { get; init; }

    public int FilesSkipped { get; init; }

    public int FilesFailed { get; init; }

    public int DirectoriesCreated { get; init; }

    public int SymlinksWritten { get; init; }

    public int ItemsArchived { get; init; }

    public long BytesTransferred { get; init; }

    public long BytesArchived { get; init; }

    public double AverageBytesPerSecond { get; init; }

    public double PeakBytesPerSecond { get; init; }

    public VerificationMode Verification { get; init; }

    public int FilesVerified { get; init; }

    public int VerificationFailures { get; init; }

    /// <summary>How much of the transfer has been confirmed flushed on each disk.</summary>
    public DurabilitySummary Durability { get; init; } = new();

    /// <summary>
    /// Defaults to an empty list, never null, so Headline can read Count and Errors[0] without a
    /// null check.
    /// </summary>
    public IReadOnlyList<RecordedError> Errors { get; init; } = Array.Empty<RecordedError>();

    public IReadOnlyList<SyncWarning> Warnings { get; init; } = Array.Empty<SyncWarning>();

    /// <summary>Path of the consolidated run log, when one was written.</summary>
    public string? LogFilePath { get; init; }

    /// <summary>
    /// Skipped and failed files are not counted; for example, 3 copied and 2 updated give 5.
    /// </summary>
    public int TotalFilesTransferred => FilesCopied + FilesUpdated;

    /// <summary>A one-line, human summary.</summary>
    public string Headline => Outcome switch
    {
        SyncRunOutcome.Success => TotalFilesTransferred == 1
            ? string.Format(Resources.Strings.Headline_SuccessOne, ByteFormatter.Format(BytesTransferred))
            : string.Format(Resources.Strings.Headline_Success,
                TotalFilesTransferred.ToString("N0", CultureInfo.CurrentCulture),
                ByteFormatter.Format(BytesTransferred)),
        SyncRunOutcome.CompletedWithWarnings => Warnings.Count == 1
            ? Resources.Strings.Headline_WarningOne
            : string.Format(Resources.Strings.Headline_Warnings, Warnings.Count),
        SyncRunOutcome.Cancelled => TotalFilesTransferred == 1
            ? Resources.Strings.Headline_CancelledOne
            : string.Format(Resources.Strings.Headline_Cancelled,
                TotalFilesTransferred.ToString("N0", CultureInfo.CurrentCulture)),
        _ => Errors.Count > 0 ? string.Format(Resources.Strings.Headline_Failed, Errors[0].Message) : Resources.Strings.Headline_FailedUnknown,
    };
}

/// <summary>When a profile runs on its own.</summary>
public sealed record SyncSchedule
{
    /// <summary>
    /// The <see cref="Off"/> schedule, for a profile that has none.
    /// </summary>
    public static SyncSchedule Off { get; } = new() { Since = DateTimeOffset.UnixEpoch };

    /// <summary>What a schedule looks at.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ScheduleKind>))]
    public enum ScheduleKind
    {
        /// <summary>Not scheduled.</summary>
        Off,

        /// <summary>Every few hours.</summary>
        Hourly,

        /// <summary>Once a day, at a given time.</summary>
        Daily,

        /// <summary>Once a week, at a given time on a given day.</summary>
        Weekly,

        /// <summary>Whenever the target is connected.</summary>
        WhenConnected,
    }

    /// <summary>
    /// Backing fields let the init setters clamp assigned values.
    /// </summary>
    private readonly int _intervalHours;
    private readonly int _hour;
    private readonly int _minute;

    public SyncSchedule()
    {
        // A new schedule defaults to every 6 hours or 21:00; _minute stays 0.
        _intervalHours = 6;
        _hour = 21;
        // Since starts at creation time, so slots before then never count as due. Off instead uses
        // the Unix epoch.
        Since = DateTimeOffset.Now;
    }

    public ScheduleKind Kind { get; init; }

    /// <summary>Hours between runs, for an hourly schedule.</summary>
    public int IntervalHours
    {
        get => _intervalHours;
        // Out-of-range values are clamped, not rejected: 0 becomes 1 and 48 becomes 24.
        init => _intervalHours = Math.Clamp(value, 1, 24);
    }

    /// <summary>The local time of day, for a daily or weekly schedule.</summary>
    public int Hour
    {
        get => _hour;
        init => _hour = Math.Clamp(value, 0, 23);
    }

    /// <summary>The local time of day, for a daily or weekly schedule.</summary>
    public int Minute
    {
        get => _minute;
        init => _minute = Math.Clamp(value, 0, 59);
    }

    /// <summary>The day of week, for a weekly schedule.</summary>
    public DayOfWeek Weekday { get; init; }

    /// <summary>
    /// When the schedule started; no run is measured from an earlier moment.
    /// </summary>
    public DateTimeOffset Since { get; init; }

    [JsonIgnore]
    public bool IsEnabled => Kind != ScheduleKind.Off;

    [JsonIgnore]
    public bool IsTimed => Kind is ScheduleKind.Hourly or ScheduleKind.Daily or ScheduleKind.Weekly;

    /// <summary>The next time the schedule fires after it last ran.</summary>
    /// <param name="lastRun">
    /// When the profile last ran, or null when it has not.
    /// </param>
    /// <param name="zone">The daylight-saving rules to apply.</param>
    public DateTimeOffset? NextRun(DateTimeOffset? lastRun, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Measures from the later of the last run and Since; a last run before a restart is
        // ignored.
        DateTimeOffset from = lastRun is { } last && last > Since ? last : Since;
        switch (Kind)
        {
            case ScheduleKind.Hourly:
                // Adds absolute hours, not clock-aligned ones: a 6-hour interval from 09:30 gives
                // 15:30.
                return from.AddHours(IntervalHours);

            case ScheduleKind.Daily:
            case ScheduleKind.Weekly:
            {
                // Converts first so the calendar day is the one in the target zone, not in from's
                // own offset.
                DateTimeOffset local = TimeZoneInfo.ConvertTime(from, zone);
                // Unspecified kind makes the zone methods below treat this as a wall-clock time in
                // that zone.
                var day = new DateTime(local.Year, local.Month, local.Day, Hour, Minute, 0, DateTimeKind.Unspecified);

                // The first qualifying slot strictly after the starting point,
                // skipping times that do not exist in the zone.
                for (int i = 0; i < 16; i++)
                {
                    // A slot that falls in a spring-forward gap is skipped for that day, not moved
                    // to a later time.
                    if ((Kind == ScheduleKind.Daily || day.DayOfWeek == Weekday) && !zone.IsInvalidTime(day))
                    {
                        // For an ambiguous fall-back time, GetUtcOffset gives the zone's standard
                        // offset.
                        var candidate = new DateTimeOffset(day, zone.GetUtcOffset(day));
                        // Strictly later, so a run made exactly at the slot moves on to the next
                        // day's slot instead of repeating.
                        if (candidate > from)
                            return candidate;
                    }

                    day = day.AddDays(1);
                }

                // Reached only if none of 16 consecutive days qualifies; a weekly schedule
                // normally finds its weekday within 7.
                return null;
            }

            default:
                // Off and WhenConnected have no time-based next run, so IsDue is always false for
                // them.
                return null;
        }
    }

    /// <summary>Whether a run is due.</summary>
    public bool IsDue(DateTimeOffset? lastRun, DateTimeOffset now, TimeZoneInfo? zone = null)
        => NextRun(lastRun, zone) is { } next && next <= now;

    /// <summary>The same schedule, pushed to start again from a later moment.</summary>
    public SyncSchedule Restarted(DateTimeOffset? at = null) => this with { Since = at ?? DateTimeOffset.Now };

    /// <summary>The display name of <paramref name="kind"/>.</summary>
    public static string DisplayName(ScheduleKind kind) => kind switch
    {
        ScheduleKind.Off => Resources.Strings.Schedule_Off,
        ScheduleKind.Hourly => Resources.Strings.Schedule_Hourly,
        ScheduleKind.Daily => Resources.Strings.Schedule_Daily,
        ScheduleKind.Weekly => Resources.Strings.Schedule_Weekly,
        _ => Resources.Strings.Schedule_WhenConnected,
    };
}
