using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;
using SyncError = AlneRio.Core.Domain.SyncError;

namespace AlneRio.Core.Logging;

/// <summary>
/// A run's log on disk: writes each run's JSON-lines log and its plain-text summary, prunes old
/// logs to a count and size budget, and reads them back for the run history.
/// </summary>
public sealed class RunLogStore : IRunLog
{
    /// <summary>
    /// Used when the constructor gets no count; a value below 1 passed there is raised to 1, so at
    /// least one run's log can always be kept.
    /// </summary>
    public const int DefaultMaximumRunCount = 100;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, measured over each run's log plus its summary file.
    /// </summary>
    public const long DefaultMaximumTotalBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Every run log is named with FilePrefix, the run id and this extension; its summary shares
    /// the same stem with SummaryExtension, so Path.ChangeExtension maps one path to the other.
    /// </summary>
    public const string LogExtension = ".jsonl";
    public const string SummaryExtension = ".txt";

    /// <summary>
    /// Names must start with this prefix both to be listed by EnumerateLogFiles and to be accepted
    /// by TryReadInfo, which parses the rest of the stem as the run id.
    /// </summary>
    private const string FilePrefix = "run-";
    /// <summary>
    /// Caps how many errors and how many warnings are listed in the plain-text summary; the rest
    /// are only counted there, and the JSON-lines log still holds them all.
    /// </summary>
    private const int SummaryListLimit = 200;

    private static readonly JsonSerializerOptions LineOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    // UTF-8 without the byte order mark, so the marker never enters a log file's text.
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Serialises whole Write calls, so overlapping WriteAsync tasks never prune at the same time,
    /// and guards _lastFailure for LastFailure readers.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// Set by Fail when the folder or the log cannot be written, cleared at the end of every
    /// successful Write.
    /// </summary>
    private SyncError.RunLogFailure? _lastFailure;

    public RunLogStore(string? folderPath = null,
                       int maximumRunCount = DefaultMaximumRunCount,
                       long maximumTotalBytes = DefaultMaximumTotalBytes)
    {
        // A null path selects the per-user default folder; an empty string is not replaced.
        FolderPath = folderPath ?? DefaultFolderPath;
        // A count below 1, such as 0 or -5, becomes 1.
        MaximumRunCount = Math.Max(1, maximumRunCount);
        // A negative budget becomes 0, which makes every log except the preserved ones count as
        // over budget during pruning.
        MaximumTotalBytes = Math.Max(0L, maximumTotalBytes);
    }

    /// <summary><c>%LOCALAPPDATA%\AlneRio\Logs</c>.</summary>
    public static string DefaultFolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                     "AlneRio", "Logs");

    public string FolderPath { get; }

    public int MaximumRunCount { get; }

    public long MaximumTotalBytes { get; }

    /// <summary>Why the most recent write failed; never raised as an exception.</summary>
    public SyncError.RunLogFailure? LastFailure
    {
        get
        {
            // Taken because Write sets or clears the field while holding this same lock, possibly
            // on a thread-pool thread.
            lock (_lock)
            {
                return _lastFailure;
            }
        }
    }

    /// <summary>
    /// The "D" format gives the hyphenated 36-character id, the same form TryReadInfo parses back
    /// with Guid.TryParse.
    /// </summary>
    public string LogFileName(Guid runId) => $"{FilePrefix}{runId:D}{LogExtension}";

    public string LogFilePath(Guid runId) => Path.Combine(FolderPath, LogFileName(runId));

    public string SummaryFilePath(Guid runId) => Path.Combine(FolderPath, $"{FilePrefix}{runId:D}{SummaryExtension}");

    /// <summary>Logging after the app has remembered the run, off the calling thread.</summary>
    public Task WriteAsync(SyncRunResult result, SyncPlan plan, SyncProfile profile, IReadOnlyList<ActionResult> actions) =>
        Task.Run(() => Write(result, plan, profile, actions));

    /// <summary>
    /// Writes the run's log file and its human-readable summary, safely, and prunes old logs.
    /// </summary>
    /// <param name="result">The recorded outcome.</param>
    /// <param name="plan">The run's plan, including its settings snapshot and scan counts.</param>
    /// <param name="profile">The profile the run synchronised.</param>
    /// <param name="actions">Every file operation the run attempted, in order.</param>
    /// <returns>True on success; false if the log folder or the log file could not be written.
    /// Never throws - on failure the <see cref="LastFailure"/> is recorded and the reason
    /// traced.</returns>
    public bool Write(SyncRunResult result,
                      SyncPlan plan,
                      SyncProfile profile,
                      IReadOnlyList<ActionResult> actions)
    {
        // Everything below runs under the lock: creating the folder, writing both files, pruning
        // and updating _lastFailure.
        lock (_lock)
        {
            try
            {
                // Does nothing when the folder already exists; a failure here stops the write
                // before any file is touched.
                Directory.CreateDirectory(FolderPath);
            }
            catch (Exception exception)
            {
                return Fail("Could not create the log folder " + FolderPath, exception);
            }

            try
            {
                // Each record becomes one compact JSON line and the text ends with a newline, so
                // the last record is terminated like the others.
                string content = string.Join('\n', BuildLines(result, plan, profile, actions)) + "\n";
                WriteAtomically(LogFilePath(result.Id), content);
            }
            catch (Exception exception)
            {
                // A failed log write returns false at once, so no summary is written and no
                // pruning happens for this run.
                return Fail("Could not write the run log " + LogFilePath(result.Id), exception);
            }

            try
            {
                // Runs only after the log succeeded, so a summary never exists without its log.
                WriteAtomically(SummaryFilePath(result.Id), HumanReadableSummary(result, plan, profile));
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("AlneRio: could not write the run summary: " + exception.Message);
                // The summary is a convenience; the log already holds the run.
            }

            try
            {
                // Pruning comes after both files exist, so the new run's full size counts against
                // the budget and its path can be protected by id.
                Prune(result.Id);
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("AlneRio: could not prune old run logs: " + exception.Message);
                // Housekeeping only; never a reason to lose the run.
            }

            // Reached only when the log itself was written; summary or pruning problems leave
            // LastFailure empty.
            _lastFailure = null;
            return true;
        }
    }

    /// <summary>
    /// Traces the reason and keeps only the exception message; the caller returns the false it
    /// produces as Write's result.
    /// </summary>
    private bool Fail(string what, Exception exception)
    {
        Trace.TraceError("AlneRio: " + what + ": " + exception.Message);
        _lastFailure = new SyncError.RunLogFailure(exception.Message);
        return false;
    }

    /// <summary>
    /// The log file's payloads as parsed records, in order: `run.start` with the settings snapshot;
    /// `plan.summary`; one `action` per operation; one `warning` per warning; one `error` per
    /// failure; `run.finish` with the outcome. Returns an empty list when the file is unreadable.
    /// </summary>
    public IReadOnlyList<RunLogRecord> ReadRecords(Guid runId) => ReadRecords(LogFilePath(runId));

    /// <summary>
    /// Reads the whole file, splits on '\n' and keeps every line ParseRecord accepts, so blank,
    /// torn or non-JSON lines are skipped rather than failing the read.
    /// </summary>
    public static IReadOnlyList<RunLogRecord> ReadRecords(string logFilePath)
    {
        var records = new List<RunLogRecord>();
        string text;
        try
        {
            text = ReadAllText(logFilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing, locked or unreadable file yields an empty list instead of an exception.
            return records;
        }

        foreach (string line in text.Split('\n'))
        {
            RunLogRecord record = ParseRecord(line);
            if (record is not null)
            {
                records.Add(record);
            }
        }
        return records;
    }

    internal static List<string> BuildLines(SyncRunResult result,
                                            SyncPlan plan,
                                            SyncProfile profile,
                                            IReadOnlyList<ActionResult> actions)
    {
        // Capacity is one line per action, warning and error, plus three for run.start,
        // plan.summary and run.finish.
        var lines = new List<string>(actions.Count + result.Warnings.Count + result.Errors.Count + 3);

        // Wraps a payload in the shared envelope of timestamp, kind and payload; the timestamp is
        // the moment the line is built, not when the event happened.
        void Append(string kind, JsonObject payload)
        {
            var line = new JsonObject
            {
                ["timestamp"] = Iso(DateTimeOffset.UtcNow),
                ["kind"] = kind,
                ["payload"] = payload,
            };
            lines.Add(line.ToJsonString(LineOptions));
        }

        // The run.start payload identifies the run and both endpoints; a missing volume is written
        // as "unknown" and a missing cloud folder as "none".
        var start = new JsonObject
        {
            ["runID"] = result.Id.ToString("D"),
            ["profileID"] = profile.Id.ToString("D"),
            ["profileName"] = profile.Name,
            ["mode"] = Code(result.Mode),
            ["startedAt"] = Iso(result.StartedAt),
            ["sourcePath"] = plan.SourceRoot,
            ["destinationPath"] = plan.DestinationRoot,
            ["sourceVolume"] = plan.SourceVolume?.VolumeName ?? "unknown",
            ["destinationVolume"] = plan.DestinationVolume?.VolumeName ?? "unknown",
            ["sameVolume"] = plan.IsSameVolume,
            ["sourceCloudFolder"] = plan.SourceCloud is { } sourceCloud ? Code(sourceCloud.Kind) : "none",
            ["destinationCloudFolder"] = plan.DestinationCloud is { } destinationCloud ? Code(destinationCloud.Kind) : "none",
            ["stagingOutsideDestination"] = plan.StagingDirectory is not null,
        };

        // The "config." prefix keeps snapshot keys apart from the fixed fields above, which
        // contain no dot; a repeated key replaces the earlier value.
        foreach ((string key, string value) in profile.ConfigurationSnapshot)
        {
            start["config." + key] = value;
        }
        // Build details get their own "build." prefix for the same reason.
        foreach ((string key, string value) in BuildInfo.Current.LogFields)
        {
            start["build." + key] = value;
        }
        // run.start must stay the first line, because TryReadInfo reads only the first line for
        // the profile, mode and start time.
        Append("run.start", start);

        SyncPlanSummary summary = plan.Summary;
        Append("plan.summary", new JsonObject
        {
            ["filesToCopy"] = summary.FilesToCopy,
            ["filesToUpdate"] = summary.FilesToUpdate,
            ["filesUnchanged"] = summary.FilesUnchanged,
            ["directoriesToCreate"] = summary.DirectoriesToCreate,
            ["itemsToArchive"] = summary.ItemsToArchive,
            ["itemsExcluded"] = summary.ItemsExcluded,
            ["itemsUnsupported"] = summary.ItemsUnsupported,
            ["bytesToTransfer"] = summary.BytesToTransfer,
            ["bytesToArchive"] = summary.BytesToArchive,
            ["sourceItemsScanned"] = summary.TotalSourceItemsScanned,
            ["destinationItemsScanned"] = summary.TotalDestinationItemsScanned,
            ["filesToDownload"] = summary.FilesToDownload,
            ["bytesToDownload"] = summary.BytesToDownload,
            ["filesSkippedOnlineOnly"] = summary.FilesSkippedOnlineOnly,
            ["onlineOnlyFilesUnchanged"] = summary.OnlineOnlyFilesUnchanged,
        });

        // One action line per attempted operation, in the order given.
        foreach (ActionResult action in actions)
        {
            var payload = new JsonObject
            {
                ["path"] = action.RelativePath.Value,
                ["action"] = Code(action.Type),
                ["succeeded"] = action.Succeeded,
                ["bytes"] = action.BytesWritten,
                ["seconds"] = Finite(action.DurationSeconds),
            };
            // Error fields appear only on actions that carry them, so a successful action has no
            // errorCode or errorMessage key at all.
            if (action.ErrorCode is not null)
            {
                payload["errorCode"] = action.ErrorCode;
            }
            if (action.ErrorMessage is not null)
            {
                payload["errorMessage"] = action.ErrorMessage;
            }
            Append("action", payload);
        }

        // A warning or error without a path is written with an empty path string rather than
        // omitted.
        foreach (SyncWarning warning in result.Warnings)
        {
            Append("warning", new JsonObject
            {
                ["category"] = Code(warning.Category),
                ["path"] = warning.RelativePath?.Value ?? string.Empty,
                ["message"] = warning.Message,
            });
        }

        foreach (RecordedError error in result.Errors)
        {
            Append("error", new JsonObject
            {
                ["code"] = error.Code,
                ["path"] = error.RelativePath?.Value ?? string.Empty,
                ["message"] = error.Message,
            });
        }

        // run.finish must stay the last line: TryReadInfo and ReadOutcome read only the file's
        // tail to find the outcome.
        Append("run.finish", new JsonObject
        {
            ["outcome"] = Code(result.Outcome),
            ["finishedAt"] = Iso(result.FinishedAt),
            ["durationSeconds"] = Finite(result.DurationSeconds),
            ["filesCopied"] = result.FilesCopied,
            ["filesUpdated"] = result.FilesUpdated,
            ["filesSkipped"] = result.FilesSkipped,
            ["filesFailed"] = result.FilesFailed,
            ["directoriesCreated"] = result.DirectoriesCreated,
            ["itemsArchived"] = result.ItemsArchived,
            ["bytesTransferred"] = result.BytesTransferred,
            ["averageBytesPerSecond"] = Finite(result.AverageBytesPerSecond),
            ["peakBytesPerSecond"] = Finite(result.PeakBytesPerSecond),
            ["filesVerified"] = result.FilesVerified,
            ["verificationFailures"] = result.VerificationFailures,
        });

        return lines;
    }

    /// <summary>The plain-text summary: run identity, the plan's numbers, the measured outcome, and
    /// the relative paths of everything that failed or was warned about - never file contents.</summary>
    public string HumanReadableSummary(SyncRunResult result, SyncPlan plan, SyncProfile profile)
    {
        // The title is followed by a rule of 60 '=' characters.
        var lines = new List<string>
        {
            Strings.Log_SummaryTitle,
            new('=', 60),
        };

        // Identity block; times are shown in local time and the current culture, unlike the UTC
        // values in the log.
        AddAligned(lines,
        [
            (Strings.Log_Profile, profile.Name),
            (Strings.Log_Mode, SyncModeText.DisplayName(result.Mode)),
            (Strings.Log_Result, SyncRunOutcomeText.DisplayName(result.Outcome)),
            (Strings.Log_Source, plan.SourceRoot),
            (Strings.Log_Destination, plan.DestinationRoot),
            (Strings.Log_Started, LocalTime(result.StartedAt)),
            (Strings.Log_Finished, LocalTime(result.FinishedAt)),
            (Strings.Log_Duration, ByteFormatter.FormatElapsed(result.DurationSeconds)),
        ]);

        // A blank line separates each block of the summary.
        lines.Add("");
        var rows = new List<(string Label, string Value)>
        {
            (Strings.Log_FilesCopied, Number(result.FilesCopied)),
            (Strings.Log_FilesUpdated, Number(result.FilesUpdated)),
            (Strings.Log_FilesSkipped, Number(result.FilesSkipped)),
            (Strings.Log_FilesFailed, Number(result.FilesFailed)),
            (Strings.Log_FoldersCreated, Number(result.DirectoriesCreated)),
            (Strings.Log_ItemsArchived, Number(result.ItemsArchived)),
            (Strings.Log_BytesTransferred, ByteFormatter.Format(result.BytesTransferred)),
            (Strings.Log_AverageSpeed, ByteFormatter.FormatRate(result.AverageBytesPerSecond)),
            (Strings.Log_PeakSpeed, ByteFormatter.FormatRate(result.PeakBytesPerSecond)),
            (Strings.Log_Verification, SyncModeText.DisplayName(result.Verification)),
        };
        // The verified count is listed only when verification was on; with it off, only the
        // Verification row shows the mode.
        if (result.Verification != VerificationMode.Off)
        {
            rows.Add((Strings.Log_FilesVerified,
                      string.Format(Strings.Log_VerifiedCount,
                                    Number(result.FilesVerified),
                                    Number(result.VerificationFailures))));
        }
        AddAligned(lines, rows);

        // Example: 250 errors lists the first 200 and then one line saying 50 more are in the log.
        if (result.Errors.Count > 0)
        {
            lines.Add("");
            lines.Add(string.Format(Strings.Log_ErrorsHeading, Number(result.Errors.Count)));
            foreach (RecordedError error in result.Errors.Take(SummaryListLimit))
            {
                lines.Add(ListLine(error.Code, error.RelativePath, error.Message));
            }
            if (result.Errors.Count > SummaryListLimit)
            {
                lines.Add("  " + string.Format(Strings.Log_MoreInLog, Number(result.Errors.Count - SummaryListLimit)));
            }
        }

        if (result.Warnings.Count > 0)
        {
            lines.Add("");
            lines.Add(string.Format(Strings.Log_WarningsHeading, Number(result.Warnings.Count)));
            foreach (SyncWarning warning in result.Warnings.Take(SummaryListLimit))
            {
                lines.Add(ListLine(Code(warning.Category), warning.RelativePath, warning.Message));
            }
            if (result.Warnings.Count > SummaryListLimit)
            {
                lines.Add("  " + string.Format(Strings.Log_MoreInLog, Number(result.Warnings.Count - SummaryListLimit)));
            }
        }

        // Lines are joined with '\n' and the text ends with a newline, matching the log file's
        // layout.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Pads every label to the longest one so the colons line up, e.g. labels of 4 and 7 characters
    /// both become 7 wide. rows is never empty at either call.
    /// </summary>
    private static void AddAligned(List<string> lines, IReadOnlyList<(string Label, string Value)> rows)
    {
        int width = rows.Max(row => row.Label.Length);
        foreach ((string label, string value) in rows)
        {
            lines.Add(label.PadRight(width) + " : " + value);
        }
    }

    /// <summary>
    /// A null or root path is left out, giving "[code] message" instead of "[code] path: message".
    /// </summary>
    private static string ListLine(string code, RelativePath? path, string message) =>
        path is { IsRoot: false } relative
            ? $"  [{code}] {relative.Value}: {message}"
            : "  [" + code + "] " + message;

    /// <summary>
    /// Converts to the machine's local zone and uses the general date and long time pattern of the
    /// current culture.
    /// </summary>
    private static string LocalTime(DateTimeOffset value) =>
        value.ToLocalTime().ToString("G", CultureInfo.CurrentCulture);

    /// <summary>
    /// Whole number with group separators, e.g. 12345 becomes "12,345" under an English culture.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Walks logs newest first, counting each one kept; when the count or bytes go over budget, an
    /// unprotected log is deleted with its summary and its count and size are taken back out.
    /// Example with a 100-byte budget and sizes 60, 50, 30 from newest: 60 is kept, 110 deletes the
    /// 50, then 90 keeps the 30.
    /// </summary>
    private void Prune(Guid keeping)
    {
        string keep = LogFilePath(keeping);
        var entries = EnumerateLogFiles()
            .Select(path =>
            {
                var info = new FileInfo(path);
                SyncRunOutcome? outcome = ReadOutcome(path);
                // Only Success and CompletedWithWarnings count as complete; failed, cancelled or
                // unreadable runs never become the anchor.
                bool complete = outcome is SyncRunOutcome.Success or SyncRunOutcome.CompletedWithWarnings;
                // Size counts the summary too, matching how TryReadInfo reports SizeBytes.
                return (Path: path, info.LastWriteTimeUtc, Size: info.Length + SummarySize(path), Complete: complete);
            })
            .OrderByDescending(entry => entry.LastWriteTimeUtc)
            .ThenByDescending(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Newest first; the run just written and the newest complete run are never deleted,
        // whatever the budget.
        string anchor = entries.FirstOrDefault(entry => entry.Complete).Path;
        int retained = 0;
        long retainedBytes = 0;
        foreach (var entry in entries)
        {
            // When no complete run exists, anchor is null and this comparison is never true, so
            // only the new run is protected.
            bool preserved = string.Equals(entry.Path, keep, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(entry.Path, anchor, StringComparison.OrdinalIgnoreCase);
            // Protected entries still count toward both limits, so older logs give way to them.
            retained++;
            retainedBytes += entry.Size;
            bool overBudget = retained > MaximumRunCount
                              || retainedBytes > MaximumTotalBytes;
            if (overBudget && !preserved)
            {
                TryDelete(entry.Path);
                // The summary is removed alongside its log; a missing summary just makes
                // File.Delete do nothing.
                TryDelete(Path.ChangeExtension(entry.Path, SummaryExtension));
                retained--;
                retainedBytes -= entry.Size;
            }
        }
    }

    /// <summary>
    /// Zero when the run has no summary file.
    /// </summary>
    private static long SummarySize(string logPath)
    {
        var info = new FileInfo(Path.ChangeExtension(logPath, SummaryExtension));
        return info.Exists ? info.Length : 0L;
    }

    /// <summary>
    /// Every run log's summary info, newest first - by when it was written, then by when the run
    /// started. <paramref name="profileId"/> narrows to one profile's runs and
    /// <paramref name="limit"/> keeps the first N (negative → none). Runs whose log cannot be read
    /// are skipped.
    /// </summary>
    public IReadOnlyList<RunLogInfo> ListRuns(Guid? profileId = null, int? limit = null)
    {
        // Logs whose info cannot be read become null and are dropped by OfType; the profile filter
        // runs before the limit.
        var runs = EnumerateLogFiles()
            .Select(TryReadInfo)
            .OfType<RunLogInfo>()
            .Where(run => profileId is null || run.ProfileId == profileId)
            .OrderByDescending(run => run.WrittenAt)
            .ThenByDescending(run => run.StartedAt)
            .ToList();

        // A null limit returns every run; a negative limit becomes 0 and returns an empty list,
        // e.g. -3 gives no runs.
        return limit is { } maximum && runs.Count > maximum
            ? runs.Slice(0, Math.Max(0, maximum))
            : runs;
    }

    /// <summary>The run with this id, or null when no log for it remains.</summary>
    public RunLogInfo FindRun(Guid runId) => TryReadInfo(LogFilePath(runId));

    /// <summary>The file opening the run means: the human-readable summary when one was written,
    /// otherwise the log itself; null when neither remains.</summary>
    public string? FileToOpen(Guid runId)
    {
        // The summary is preferred because it is the readable form.
        string summary = SummaryFilePath(runId);
        if (File.Exists(summary))
        {
            return summary;
        }

        string log = LogFilePath(runId);
        return File.Exists(log) ? log : null;
    }

    /// <summary>The run's human-readable summary text, or null when none was written or it
    /// cannot be read.</summary>
    public string? ReadSummary(Guid runId)
    {
        try
        {
            // If the file vanishes between the check and the read, the resulting IOException is
            // caught below and null is returned.
            return File.Exists(SummaryFilePath(runId)) ? ReadAllText(SummaryFilePath(runId)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the history entry from the file name, the first and last lines and the file sizes;
    /// any field it cannot find is left null rather than failing the entry.
    /// </summary>
    private RunLogInfo TryReadInfo(string logPath)
    {
        try
        {
            var file = new FileInfo(logPath);
            if (!file.Exists)
            {
                return null;
            }

            string name = Path.GetFileNameWithoutExtension(logPath);
            // The stem must be the prefix followed by a parseable id, otherwise the file is not a
            // run log and is skipped.
            if (!name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(name[FilePrefix.Length..], out Guid runId))
            {
                return null;
            }

            // The first line (run.start) carries the profile and the settings; the last line
            // (run.finish) carries the outcome.
            RunLogRecord start = ParseRecord(ReadFirstLine(logPath));
            RunLogRecord finish = ParseRecord(ReadLastLine(logPath));
            // A first or last line of the wrong kind, as in a truncated log, is ignored, leaving
            // its fields null.
            if (start?.Kind != "run.start")
            {
                start = null;
            }
            if (finish?.Kind != "run.finish")
            {
                finish = null;
            }

            string summaryPath = Path.ChangeExtension(logPath, SummaryExtension);
            bool hasSummary = File.Exists(summaryPath);
            return new RunLogInfo
            {
                RunId = runId,
                ProfileId = Guid.TryParse(GetString(start, "profileID"), out Guid profile) ? profile : null,
                ProfileName = GetString(start, "profileName"),
                Mode = ParseCode<SyncMode>(GetString(start, "mode")),
                StartedAt = ParseDate(GetString(start, "startedAt")),
                Outcome = ParseCode<SyncRunOutcome>(GetString(finish, "outcome")),
                FinishedAt = ParseDate(GetString(finish, "finishedAt")),
                LogFilePath = logPath,
                SummaryFilePath = hasSummary ? summaryPath : null,
                WrittenAt = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
                SizeBytes = file.Length + (hasSummary ? new FileInfo(summaryPath).Length : 0L),
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives Prune the run's outcome; null means it could not be determined, which Prune treats as
    /// incomplete.
    /// </summary>
    private static SyncRunOutcome? ReadOutcome(string logPath)
    {
        try
        {
            RunLogRecord finish = ParseRecord(ReadLastLine(logPath));
            if (finish is not null && finish.Kind == "run.finish")
            {
                return ParseCode<SyncRunOutcome>(GetString(finish, "outcome"));
            }

            // Without a readable finish line, the whole text is searched for a failed or
            // cancelled outcome.
            string text = ReadAllText(logPath);
            // The literal search works because the compact serializer writes "outcome":"failed"
            // with no spaces; any other outcome found only this way is returned as null.
            return text.Contains("\"outcome\":\"failed\"", StringComparison.Ordinal)
                ? SyncRunOutcome.Failed
                : text.Contains("\"outcome\":\"cancelled\"", StringComparison.Ordinal)
                    ? SyncRunOutcome.Cancelled
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a materialised list, so callers enumerate a snapshot even while Prune deletes files.
    /// </summary>
    private IEnumerable<string> EnumerateLogFiles()
    {
        if (!Directory.Exists(FolderPath))
        {
            return Array.Empty<string>();
        }

        // The extension is compared again so that only names ending exactly in .jsonl, in any
        // case, pass.
        return Directory.EnumerateFiles(FolderPath, "run-*.jsonl")
                        .Where(path => string.Equals(Path.GetExtension(path), LogExtension, StringComparison.OrdinalIgnoreCase))
                        .ToList();
    }

    /// <summary>One log line: camelCase code strings, timestamp as text. Null for a blank or
    /// unparseable line, so a half-written log still reads.</summary>
    private static RunLogRecord? ParseRecord(string line)
    {
        // Blank lines, including the empty piece after the trailing newline, are not records.
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            // A line must be a JSON object with a string kind; anything else is treated as
            // unreadable.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("kind", out JsonElement kind) || kind.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // A missing or unparseable timestamp leaves the record's timestamp null without
            // rejecting the line.
            DateTimeOffset? timestamp = root.TryGetProperty("timestamp", out JsonElement value)
                                        && value.ValueKind == JsonValueKind.String
                ? ParseDate(value.GetString())
                : null;
            // The payload is cloned because the document is disposed on return; a missing or
            // non-object payload becomes an empty object, so GetString's property lookup never
            // meets a non-object element.
            JsonElement payload = root.TryGetProperty("payload", out JsonElement body) && body.ValueKind == JsonValueKind.Object
                ? body.Clone()
                : EmptyObject();
            return new RunLogRecord(kind.GetString(), timestamp, payload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Clone gives an element that outlives the disposed document.
    /// </summary>
    private static JsonElement EmptyObject()
    {
        using JsonDocument document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Null when there is no record, no such key, or the value is not a JSON string.
    /// </summary>
    private static string GetString(RunLogRecord record, string key) =>
        record is not null && record.Payload.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>camelCase code string → enum case; null when missing, unknown or misspelled.</summary>
    private static T? ParseCode<T>(string code) where T : struct, Enum =>
        code is not null && Enum.TryParse(code, ignoreCase: true, out T value) && Enum.IsDefined(value)
            ? value
            : null;

    /// <summary>
    /// Null or unparseable text gives null; RoundtripKind keeps the offset from values written by
    /// Iso.
    /// </summary>
    private static DateTimeOffset? ParseDate(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset value)
            ? value
            : null;

    /// <summary>
    /// Always UTC with exactly three fractional digits and a trailing Z, the form ParseDate reads
    /// back.
    /// </summary>
    private static string Iso(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The enum's name in camelCase.</summary>
    private static string Code<T>(T value) where T : struct, Enum =>
        JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>JSON has no literal for NaN or infinity.</summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : 0;

    // Reads share the file with writers and deleters.
    private static FileStream OpenForReading(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// StreamReader honours a byte order mark if present; files written here have none.
    /// </summary>
    private static string ReadAllText(string path)
    {
        using FileStream stream = OpenForReading(path);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Null for an empty file, which ParseRecord then treats as no record.
    /// </summary>
    private static string ReadFirstLine(string path)
    {
        using FileStream stream = OpenForReading(path);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadLine();
    }

    /// <summary>
    /// Reads at most the last 65,536 bytes instead of the whole file. Example: a 200,000-byte log
    /// starts at offset 134,464.
    /// </summary>
    private static string ReadLastLine(string path)
    {
        using FileStream stream = OpenForReading(path);
        long offset = Math.Max(0, stream.Length - 65536);
        stream.Seek(offset, SeekOrigin.Begin);
        // The cast is within range because the length is at most 65,536.
        var buffer = new byte[(int)(stream.Length - offset)];
        stream.ReadExactly(buffer);
        // Dropping empty and trimmed entries removes the trailing newline's empty piece and any
        // carriage returns.
        string[] lines = Encoding.UTF8.GetString(buffer).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When the read starts mid-file, a single line may be cut off, so it counts as unreadable.
        return lines.Length == 0 || (offset > 0 && lines.Length == 1) ? null : lines[^1];
    }

    /// <summary>
    /// Writes to a uniquely named file beside the target, then moves it over the target, so the
    /// target is replaced in one step rather than written in place.
    /// </summary>
    private static void WriteAtomically(string path, string content)
    {
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, content, Utf8NoBom);
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // The temporary file is removed on any failure and the exception rethrown to Write,
            // which decides whether it is fatal.
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>
    /// Only I/O and permission errors are swallowed and traced; a file that is already gone is not
    /// an error for File.Delete.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("AlneRio: could not delete " + path + ": " + exception.Message);
        }
    }
}
