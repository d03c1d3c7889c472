/*
 * Holds the outcome of a validation run and turns it into a plain-text report through RenderText.
 * RenderText builds a list of lines in a fixed order: title, identity and timing, environment, a
 * measurements table with indented detail lines, cleanup, optional warnings, limitations and a
 * closing notice. Label/value blocks go through AddAligned, and table cells go through Pad and
 * PadLeft. Dates and numbers use the current culture, and all user-facing wording comes from the
 * Strings resources.
 */
using System.Globalization;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Validation;

/// <summary>
/// The result of a validation run, ready to be copied whole into a
/// support ticket or an email to IT.
/// 
/// The reader is not assumed to be a developer. <see cref="RenderText"/>
/// therefore uses plain language: answers are "Yes"/"No", not technical codes.
/// </summary>
public sealed record ValidationReport
{
    /// <summary>
    /// Each instance gets a new Guid unless an initializer supplies one; it is printed in
    /// hyphenated "D" form in upper case.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public required DateTimeOffset StartedAt { get; init; }

    public required DateTimeOffset FinishedAt { get; init; }

    public required ValidationEnvironment Environment { get; init; }

    public IReadOnlyList<ValidationMeasurement> Measurements { get; init; } =
        Array.Empty<ValidationMeasurement>();

    /// <summary>
    /// The test data given, per copy. (See <see cref="ValidationMeasurement.TotalBytes"/>
    /// for what this represents per copy.)
    /// </summary>
    public long DataSizeBytes { get; init; }

    /// <summary>
    /// Number of partial files found in the destination.
    /// </summary>
    public int PartialFilesFound { get; init; }

    /// <summary>
    /// Whether the test data were completely removed.
    /// </summary>
    public bool CleanupSucceeded { get; init; } = true;

    /// <summary>
    /// Names of the test data folders left if <see cref="CleanupSucceeded"/> is false.
    /// </summary>
    public IReadOnlyList<string> LeftoverFolders { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// When true, a single notice line follows the timing block; every other section is still
    /// rendered.
    /// </summary>
    public bool WasCancelled { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public string RenderText()
    {
        // Returns the localized Yes or No text rather than "True" or "False".
        static string YesNo(bool value) => value ? Strings.Validation_Yes : Strings.Validation_No;

        // The current culture formats the start and finish times, the file counts, the seconds and
        // the PC description.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The rule sits under the title and the divider under each section heading; both are 78
        // characters wide.
        string rule = new string('=', 78);
        string divider = new string('-', 78);

        var lines = new List<string>
        {
            Strings.Validation_ReportTitle,
            rule,
        };

        // The report opens with its identity and timing.
        AddAligned(lines,
            (
                Strings.Validation_ReportId,
                Id.ToString("D").ToUpperInvariant()),
            (
                Strings.Validation_ReportStarted,
                StartedAt.ToLocalTime().ToString("G", culture)),
            (
                Strings.Validation_ReportFinished,
                FinishedAt.ToLocalTime().ToString("G", culture))
        );

        if (WasCancelled)
        {
            lines.Add(Strings.Validation_Cancelled);
        }

        lines.Add("");
        lines.Add(Strings.Validation_EnvHeading);
        lines.Add(divider);

        AddAligned(lines,
            ( Strings.Validation_EnvSystem, Environment.SystemVersion),
            (
                Strings.Validation_EnvComputer,
                string.Format(culture,
                    Strings.Validation_EnvPcValue,
                    Environment.ComputerModel,
                    Environment.Architecture,
                    Environment.ProcessorCount)),
            (
                Strings.Validation_EnvMemory,
                ByteFormatter.Format(Environment.PhysicalMemoryBytes)),
            (
                Strings.Validation_EnvSourceFileSystem,
                Describe(Environment.SourceFileSystem, Environment.SourceVolumeName)),
            (
                Strings.Validation_EnvDestinationFileSystem,
                Describe(Environment.DestinationFileSystem, Environment.DestinationVolumeName)),
            ( Strings.Validation_EnvSourceVolume, Environment.SourceVolumeId ?? Strings.Validation_NotAvailable),
            (
                Strings.Validation_EnvDestinationVolume,
                Environment.DestinationVolumeId ?? Strings.Validation_NotAvailable),
            (
                Strings.Validation_EnvDestinationRemovable,
                YesNo(Environment.DestinationIsRemovable)),
            (
                Strings.Validation_EnvSameDrive,
                YesNo(Environment.SameVolume)),
            (
                Strings.Validation_EnvTestData,
                ByteFormatter.Format(DataSizeBytes))
        );
        lines.Add("");

        // The same-drive note appears only when source and destination are on one volume, followed
        // by its own blank line.
        if (Environment.SameVolume)
        {
            lines.Add(Strings.Validation_SameDriveNote);
            lines.Add("");
        }

        lines.Add(Strings.Validation_MeasurementsHeading);
        lines.Add(divider);

        // The header uses the same widths as the rows below it: workload 26 and mode 10 are
        // left-aligned, while files 8, size 12, seconds 10 and throughput 13 are right-aligned.
        lines.Add(
            Pad(Strings.Validation_ColumnWorkload, 26) +
            Pad(Strings.Validation_ColumnMode, 10) +
            PadLeft(Strings.Validation_ColumnFiles, 8) +
            PadLeft(Strings.Validation_ColumnSize, 12) +
            PadLeft(Strings.Validation_ColumnSeconds, 10) +
            PadLeft(Strings.Validation_ColumnThroughput, 13));

        foreach (ValidationMeasurement measurement in Measurements)
        {
            lines.Add(
                Pad(ValidationWorkloadText.DisplayName(measurement.Workload), 26) +
                Pad(DurabilityText.DisplayName(measurement.DurabilityMode), 10) +
                PadLeft(measurement.FileCount.ToString("N0", culture), 8) +
                PadLeft(ByteFormatter.Format(measurement.TotalBytes), 12) +
                PadLeft(measurement.Seconds.ToString("0.000", culture), 10) +
                PadLeft(ByteFormatter.FormatRate(measurement.BytesPerSecond), 13));

            // A flush latency line is written only when the measurement has at least one sample.
            if (measurement.FlushLatency.SampleCount > 0)
            {
                lines.Add(
                    "    " + string.Format(
                        Strings.Validation_FlushLatency,
                        measurement.FlushLatency.Summary));
            }

            // ChecksumsMatched is tri-state: null writes no line, and true or false writes the
            // matched or mismatch text.
            if (measurement.ChecksumsMatched is { } matched)
            {
                lines.Add("    " + (matched
                    ? Strings.Validation_ChecksumsMatched
                    : Strings.Validation_ChecksumsMismatch));
            }

            // Each note becomes its own indented line under the row it belongs to.
            foreach (string note in measurement.Notes)
            {
                lines.Add("    " + string.Format(Strings.Validation_Note, note));
            }
        }

        lines.Add("");
        lines.Add(Strings.Validation_CleanupHeading);
        lines.Add(divider);

        // When cleanup failed, the removal row shows the "left behind" text instead of Yes.
        AddAligned(lines,
            ( Strings.Validation_PartialsFound, PartialFilesFound.ToString("N0", culture)),
            (
                Strings.Validation_DataRemoved,
                CleanupSucceeded
                    ? Strings.Validation_Yes
                    : Strings.Validation_DataLeftBehind)
        );

        // The listing is driven only by the contents of LeftoverFolders and does not check
        // CleanupSucceeded; each folder is indented two spaces under the removal row.
        foreach (string folder in LeftoverFolders)
        {
            lines.Add("  " + folder);
        }

        lines.Add("");

        // The heading, divider and trailing blank line are all skipped when there are no warnings.
        if (Warnings.Count > 0)
        {
            lines.Add(Strings.Validation_WarningsHeading);
            lines.Add(divider);
            lines.AddRange(Warnings.Select(warning => "  " + warning));
            lines.Add("");
        }

        lines.Add(Strings.Validation_LimitationsHeading);
        lines.Add(divider);
        // These four limitation bullets appear in every report, whatever the results were.
        foreach (string limitation in new[]
        {
            Strings.Validation_LimitMoment,
            Strings.Validation_LimitCache,
            Strings.Validation_LimitFlush,
            Strings.Validation_LimitVirtualDisk,
        })
        {
            lines.Add("  * " + limitation);
        }

        lines.Add("");
        lines.Add(Strings.Validation_NotSent);

        // Lines are joined with "\n" on every platform, and the extra "\n" makes the text end with
        // a newline.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// With file system "NTFS" and volume name "Data" this gives "NTFS, Data"; a null or empty
    /// volume name gives just "NTFS".
    /// </summary>
    private static string Describe(string fileSystem, string volumeName) =>
        volumeName is { Length: > 0 } name ? $"{fileSystem}, {name}" : fileSystem;

    /// <summary>
    /// Renders "label" and "value" in two aligned columns. The key/value
    /// layout stays readable when it wraps in the text editor; columns would not.
    /// </summary>
    private static void AddAligned(
        List<string> lines,
        params IReadOnlyList<(string label, string value)> rows)
    {
        // The label width is the longest label in this block; with labels of 6 and 9 characters,
        // the 6-character label gets 3 spaces before " : ". Max would throw on an empty list, but
        // every call here passes at least two rows.
        int labelWidth = rows.Max(r => r.label.Length);

        foreach ((string label, string value) in rows)
        {
            lines.Add(label.PadRight(labelWidth) + " : " + value);
        }
    }

    /// <summary>
    /// Text shorter than the width is padded to exactly that width. Text that fills or exceeds it
    /// gets one trailing space, so a 10-character mode in a 10-wide column takes 11 characters and
    /// pushes the rest of that row one place right.
    /// </summary>
    private static string Pad(string text, int width) =>
        text.Length >= width ? text + " " : text.PadRight(width);

    /// <summary>
    /// This mirrors Pad for right-aligned cells: overlong text gets one leading space, so adjacent
    /// values never run together.
    /// </summary>
    private static string PadLeft(string text, int width) =>
        text.Length >= width ? " " + text : text.PadLeft(width);
}
