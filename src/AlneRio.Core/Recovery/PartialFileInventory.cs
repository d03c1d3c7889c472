using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Recovery;

/// <summary>Danger classification: a partial file is not automatically trash.</summary>
public enum PartialFileClassification
{
    /// <summary>Recently modified and still claimed by this app — a transfer may be running.</summary>
    Active,
    /// <summary>Recent but not claimed by a tracked claim.</summary>
    RecentOrphan,
    /// <summary>Old enough to be clearly an orphan — the only class bulk cleanup ever removes.</summary>
    OldOrphan,
    /// <summary>Marker present but the name or embedded UUID does not parse.</summary>
    InvalidOrAmbiguous,
    /// <summary>No parseable marker: it may be a legitimate user file or another tool's work.</summary>
    PossibleUserFile,
    /// <summary>Content cannot be read to verify it.</summary>
    Inaccessible
}

/// <summary>Localised presentation of a <see cref="PartialFileClassification"/>.</summary>
public static class PartialFileClassificationText
{
    /// <summary>
    /// The discard arm covers PossibleUserFile and any value not listed, so an unknown
    /// classification is presented as a possible user file.
    /// </summary>
    public static string DisplayName(this PartialFileClassification classification) => classification switch
    {
        PartialFileClassification.Active => Strings.Partial_Active,
        PartialFileClassification.RecentOrphan => Strings.Partial_RecentOrphan,
        PartialFileClassification.OldOrphan => Strings.Partial_OldOrphan,
        PartialFileClassification.InvalidOrAmbiguous => Strings.Partial_Invalid,
        PartialFileClassification.Inaccessible => Strings.Partial_Inaccessible,
        _ => Strings.Partial_PossibleUserFile,
    };

    /// <summary>The recommended action shown beside a classification in the recovery screen.</summary>
    public static string RecommendedAction(this PartialFileClassification classification) => classification switch
    {
        PartialFileClassification.Active => Strings.Partial_ActiveAction,
        PartialFileClassification.RecentOrphan => Strings.Partial_RecentOrphanAction,
        PartialFileClassification.OldOrphan => Strings.Partial_OldOrphanAction,
        PartialFileClassification.InvalidOrAmbiguous => Strings.Partial_InvalidAction,
        PartialFileClassification.Inaccessible => Strings.Partial_InaccessibleAction,
        _ => Strings.Partial_PossibleUserFileAction,
    };

    /// <summary>Only old orphans are ever offered by the bulk cleanup.</summary>
    public static bool IsEligibleForBulkCleanup(this PartialFileClassification classification)
        => classification is PartialFileClassification.OldOrphan;

    /// <summary>The two orphan classes the suite is allowed to delete at all — everything else is navigate-only.</summary>
    public static bool IsDeletable(this PartialFileClassification classification) => classification is
        PartialFileClassification.RecentOrphan or
        PartialFileClassification.OldOrphan;
}

/// <summary>One partial file found by the recovery scan.</summary>
/// <param name="RelativePath">Unique within the run (full destination-relative path, not just the name).</param>
/// <param name="RunTag">8 hex, the owning run as far as the name says; null for a name that carries
/// only the UUID.</param>
public sealed record PartialFileRecord(
    RelativePath RelativePath,
    string IntendedName,
    long SizeBytes,
    DateTimeOffset ModifiedAt,
    PartialFileClassification Classification,
    string? RunTag,
    ulong DeviceId,
    ulong FileId)
{
    /// <summary>Immutable key: the full destination-relative path.</summary>
    public RelativePath Id => RelativePath;

    /// <summary>Age in seconds since the partial was last modified, for the recovery screen.</summary>
    public double AgeSeconds => (DateTimeOffset.Now - ModifiedAt).TotalSeconds;
}

/// <summary>Partial-file naming: <c>.{intended-name}.alnerio-partial-{run-tag}-{uuid}</c>.</summary>
public static class PartialFileNaming
{
    /// <summary>The current marker. Legacy markers are still parsed so partial files left by an
    /// older build of the suite are recognised rather than reported as user files.</summary>
    public const string Marker = ".alnerio-partial-";

    /// <summary>Earlier markers, kept so files left by an older build stay recoverable.</summary>
    public static IReadOnlyList<string> LegacyMarkers { get; } = ["." + "spikesync-partial-"];

    /// <summary>
    /// Order matters: Parse returns on the first marker that matches, trying the current marker
    /// before the legacy ones.
    /// </summary>
    private static readonly string[] AllMarkers = [Marker, .. LegacyMarkers];

    public const int MaxNameLength = 255;
    private const int UuidLength = 36;
    private const int RunTagLength = 8;
    /// <summary>
    /// 8 hex characters, one hyphen and a 36-character UUID make 45 characters after the marker.
    /// </summary>
    private const int TaggedSuffixLength = RunTagLength + 1 + UuidLength;

    /// <summary>The 8-hex run tag for a run id: the id's UUID with its hyphens removed, first 8
    /// characters.</summary>
    public static string RunTag(Guid runId) => runId.ToString("N")[..RunTagLength];

    /// <summary>The partial name for <paramref name="destinationName"/>, truncated so the whole result
    /// stays within <see cref="MaxNameLength"/> — host limits apply to the complete name.
    /// <paramref name="runId"/> is the owning run; null gives the bare-UUID form.</summary>
    public static string MakeName(string destinationName, Guid? runId)
    {
        var runPart = runId is { } id ? RunTag(id) + "-" : "";
        // This is counted in chars but compared against UTF-8 bytes below; every fixed part is
        // ASCII, so the two agree. With a run id: 1 + 17 + 9 + 36 = 63, leaving 192 bytes for the
        // stem; without one, 54 and 201. The floor of 8 only applies if the fixed part ever
        // exceeds 247.
        var fixedLength = 1 + Marker.Length + runPart.Length + UuidLength;
        var room = Math.Max(8, MaxNameLength - fixedLength);
        // Whole code points only: never split a surrogate pair at a truncation cut.
        var stem = destinationName;
        // Trims one char, or one surrogate pair, per pass until the UTF-8 size fits. A 150-char
        // name of 2-byte characters (300 bytes) is cut to 96 chars (192 bytes) when a run id is
        // given. An empty name stays empty.
        while (stem.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(stem) > room)
        {
            var cut = stem.Length - 1;
            if (cut > 0 && char.IsLowSurrogate(stem[cut]) && char.IsHighSurrogate(stem[cut - 1]))
                cut--;
            stem = stem[..cut];
        }

        // A fresh UUID on every call, so two partials for the same destination never share a name.
        // It is written upper-case here, though Parse accepts either case.
        return "." + stem + Marker + runPart + Guid.NewGuid().ToString("D").ToUpperInvariant();
    }

    /// <summary>Parses a partial name into its intended name and, when present and well-formed, its
    /// run tag; null when the marker or the UUID is missing. Every marker ever used — current and
    /// legacy — is accepted, newest first so none is shadowed by its own prefix.</summary>
    public static PartialFileNaming.ParsedName? Parse(string name)
    {
        // Every partial name starts with the dot; anything else is rejected before any marker is
        // tried.
        if (!name.StartsWith('.')) return null;
        foreach (var marker in AllMarkers)
        {
            // Tagged form: <name><marker><8 hex>-<uuid>.
            var tagged = Suffix(name, marker, TaggedSuffixLength);
            // For each marker the tagged form is tried first, then the bare-UUID form.
            if (tagged is (var intended, var tail))
            {
                // The tail is exactly 45 chars here, so index 8 and the span after it are in
                // range.
                var tag = tail[..RunTagLength];
                if (tail[RunTagLength] == '-' && IsHex(tag) && IsUuid(tail.AsSpan(RunTagLength + 1)))
                    return new PartialFileNaming.ParsedName(intended, tag);
            }
            // Legacy form: <name><marker><uuid>.
            if (Suffix(name, marker, UuidLength) is (var legacy, var suffix) && IsUuid(suffix.AsSpan()))
                return new PartialFileNaming.ParsedName(legacy, null);
        }
        return null;
    }

    public static bool IsPartialName(string name) => Parse(name) is not null;

    /// <summary>Splits <paramref name="name"/> when <paramref name="marker"/> is followed by exactly
    /// <paramref name="suffixLength"/> characters.</summary>
    private static (string Intended, string Suffix)? Suffix(string name, string marker, int suffixLength)
    {
        // An index below 2 rejects a name that is too short, or one with nothing between the
        // leading dot and the marker, so the intended name is never empty. For example, ".a" +
        // marker + UUID gives index 2 and intended name "a".
        var markerIndex = name.Length - suffixLength - marker.Length;
        if (markerIndex < 2 ||
            string.CompareOrdinal(name, markerIndex, marker, 0, marker.Length) != 0)
            return null;
        return (name[1..markerIndex], name[(markerIndex + marker.Length)..]);
    }

    private static bool IsUuid(ReadOnlySpan<char> text)
    {
        if (text.Length != UuidLength) return false;
        for (var i = 0; i < text.Length; i++)
        {
            // Hyphens sit at 8, 13, 18 and 23, the 8-4-4-4-12 layout; the hex digits may be either
            // case.
            var isHyphen = i is 8 or 13 or 18 or 23;
            if (isHyphen ? text[i] != '-' : !char.IsAsciiHexDigit(text[i])) return false;
        }
        return true;
    }

    private static bool IsHex(string text) => text.Length > 0 && text.All(char.IsAsciiHexDigit);

    /// <summary>The intended name and run tag recoverable from a partial's name.</summary>
    public sealed record ParsedName(string IntendedName, string? RunTag);
}

/// <summary>One cleanup run's accounting, with its human-readable log.</summary>
public sealed class PartialCleanupReport
{
    private readonly List<Entry> _entries = [];
    public IReadOnlyList<Entry> Entries => _entries;
    /// <summary>
    /// Only settable from inside the assembly. The counts below are recomputed from the entries on
    /// every read.
    /// </summary>
    public bool WasCancelled { get; internal set; }
    public int RemovedCount => _entries.Count(entry => entry.Removed);
    /// <summary>
    /// Anything not removed counts as kept: refusals, failed removals and items still present
    /// afterwards alike.
    /// </summary>
    public int RefusedCount => _entries.Count(entry => !entry.Removed);
    /// <summary>
    /// Uses the size recorded at discovery, not a re-measured size.
    /// </summary>
    public long BytesReclaimed => _entries.Where(entry => entry.Removed).Sum(entry => entry.SizeBytes);
    internal void Add(Entry entry) => _entries.Add(entry);

    public sealed record Entry(RelativePath RelativePath, long SizeBytes, bool Removed, string Reason);

    /// <summary>The destination-visible cleanup log: a short summary with the bytes reclaimed,
    /// followed by one line per partial; aligning columns do not change the log's meaning.</summary>
    public string RenderLog()
    {
        var lines = new List<string>
        {
            Strings.Recovery_LogTitle,
            new string('=', 60),
        };
        var removedLabel = Strings.Recovery_LogRemovedCount;
        var keptLabel = Strings.Recovery_LogKeptCount;
        // Labels are padded to the longer one so the colons line up. Length counts UTF-16 chars,
        // not display width.
        var width = Math.Max(removedLabel.Length, keptLabel.Length);
        // N0 uses the current culture's grouping; under en-US, 12345 becomes "12,345".
        lines.Add($"{removedLabel.PadRight(width)} : {RemovedCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} ({Domain.ByteFormatter.Format(BytesReclaimed)})");
        lines.Add(keptLabel.PadRight(width) + " : " + RefusedCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
        if (WasCancelled) lines.Add(Strings.Recovery_LogCancelled);
        lines.Add("");
        var outcomeWidth = Math.Max(Strings.Recovery_LogRemoved.Length, Strings.Recovery_LogKept.Length);
        foreach (var entry in _entries)
        {
            var outcome = (entry.Removed ? Strings.Recovery_LogRemoved : Strings.Recovery_LogKept).PadRight(outcomeWidth);
            lines.Add($"[{outcome}] {entry.RelativePath.Value}: {entry.Reason}");
        }
        // Always "\n" with a trailing newline, whatever the platform's line ending.
        return string.Join("\n", lines) + "\n";
    }
}
