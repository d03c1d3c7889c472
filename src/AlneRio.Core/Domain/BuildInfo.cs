using System.Globalization;
using System.Reflection;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// How this copy of the app was built.
///
/// The stamp that tells you which build you are running. It is surfaced in the
/// window title, the About page, the saved log, support report and the engine
/// logs — because every one of those is useless for diagnosing a problem if it
/// cannot be tied back to an exact binary.
///
/// Nothing here reads a build-tool format: the version comes from the assembly's
/// informational version and the revision from assembly metadata the project
/// itself sets. A portable app on a share is replaced wholesale, so the file's
/// own timestamp is a reliable "when".
/// </summary>
public sealed record BuildInfo(
    string Version,
    string? SourceRevision,
    DateTimeOffset? BuiltAt,
    string? ExecutablePath)
{
    /// <summary>
    /// The build this process is running. Computed once — none of it can change
    /// while the process is alive.
    /// </summary>
    public static BuildInfo Current { get; } =
        Read(Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly);

    /// <summary>
    /// Version falls back from the informational version to the assembly version's first three
    /// parts, then to "unknown". The revision comes from "SourceRevision" metadata first, then from
    /// the "+" suffix.
    /// </summary>
    public static BuildInfo Read(Assembly assembly)
    {
        // Null when the assembly carries no informational version attribute. The suffix fallback
        // below then has nothing to read.
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        // A shippable build may carry a "+<revision>" suffix onto its version.
        // Only the part before "+" is the version.
        var version = informational?.Split('+')[0]
                      ?? assembly.GetName().Version?.ToString(3)
                      ?? "unknown";

        // An explicit metadata value wins over the suffix and is not shortened.
        var revision = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SourceRevision")
            ?.Value;
        if (string.IsNullOrWhiteSpace(revision) && informational is not null)
        {
            // "+" then the revision is the standard SourceLink placement.
            var segments = informational.Split('+');
            if (segments.Length >= 2)
            {
                var suffix = segments[1];
                // Only the suffix is cut to twelve characters. A 40-character hash keeps its first
                // 12.
                revision = suffix.Length > 12 ? suffix[..12] : suffix;
            }
        }

        // This is the host process's file, not necessarily the assembly passed in, and it can be
        // null.
        var executablePath = Environment.ProcessPath;
        DateTimeOffset? builtAt = null;
        try
        {
            if (executablePath is not null && File.Exists(executablePath))
            {
                // The local file time converts to a DateTimeOffset with the local offset. Any IO
                // or access failure below leaves BuiltAt null rather than failing startup.
                builtAt = File.GetLastWriteTime(executablePath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // A whitespace-only revision is stored as null, so display code only has to test for null.
        return new BuildInfo(version, string.IsNullOrWhiteSpace(revision) ? null : revision.Trim(),
            builtAt, executablePath);
    }

    /// <summary>
    /// Compact form shown in the window title: "1.0.8 · 2026-07-29 14:02".
    /// Falls back to the bare version when the executable cannot be dated, so the
    /// title still says something even when the file lives on a read-only mount.
    /// </summary>
    public string StampText =>
        BuiltAt is { } built
            ? $"{Version} · {built.ToString("g", CultureInfo.CurrentCulture)}"
            : Version;

    /// <summary>
    /// Single-line form for the About page and the report header:
    /// "1.0.8 · built 2026-07-29 14:02 · abcdef123456".
    /// </summary>
    public string SummaryText
    {
        get
        {
            var parts = new List<string> { Version };
            if (BuiltAt is { } built)
            {
                parts.Add(string.Format(Strings.Build_BuiltAt, built.ToString("g", CultureInfo.CurrentCulture)));
            }
            if (SourceRevision is not null)
            {
                parts.Add(SourceRevision);
            }

            // Absent parts are dropped, not left empty. With no build time and no revision this is
            // just the version.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Fields for the structured log header, so a log started by an older build is
    /// distinguishable from one started by this build without opening the file.
    /// </summary>
    public Dictionary<string, string> LogFields
    {
        get
        {
            // "version" is always present; the other keys appear only when known.
            var fields = new Dictionary<string, string> { ["version"] = Version };
            if (SourceRevision is not null)
            {
                fields["sourceRevision"] = SourceRevision;
            }
            if (BuiltAt is { } built)
            {
                // ISO-8601 rather than the local form above: this one is parsed, the
                // other is read.
                fields["builtAt"] = built.ToString("o", CultureInfo.InvariantCulture);
            }
            return fields;
        }
    }
}
