namespace AlneRio.Core.Domain;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlneRio.Core.Resources;
using System.Text.Json.Serialization;

/// <summary>
/// A named, saved configuration for one sync relationship between two folders.
/// </summary>
public sealed class SyncProfile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Empty by default; ValidationProblems reports a blank name, source or destination.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Source folder as entered.</summary>
    public string SourcePath { get; set; } = "";
    public string DestinationPath { get; set; } = "";

    /// <summary>
    /// Which kind of sync runs for this profile.
    /// </summary>
    public SyncMode Mode
    {
        get;
        set;
    }

    /// <summary>
    /// The durability of the profile's runs; profiles saved without it
    /// read as Durable.
    /// </summary>
    public DurabilityMode Durability { get; set; } = DurabilityMode.Durable;

    public VerificationMode Verification { get; set; }
    public MetadataPolicy MetadataPolicy { get; set; }
    public List<ExclusionRule> ExclusionRules { get; set; } = ExclusionRule.Defaults();
    public HiddenFilePolicy HiddenFilePolicy { get; set; }
    public OnlineOnlyPolicy OnlineOnlyFiles { get; set; }
    public SafetyThresholds SafetyThresholds { get; set; } = SafetyThresholds.Default;
    /// <summary>
    /// Shares the single Off instance; a schedule has only init setters, so changes go through
    /// `with` and replace the reference.
    /// </summary>
    public SyncSchedule Schedule { get; set; } = SyncSchedule.Off;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Dates, outcome and numbers of the profile's most recent run. Null until
    /// the profile has been run. LastRunId refers to that run in the history.
    /// </summary>
    public DateTimeOffset? LastAnalysisDate { get; set; }
    public DateTimeOffset? LastSyncDate { get; set; }
    public SyncRunOutcome? LastResult { get; set; }
    public long? LastBytesTransferred { get; set; }
    public int? LastFilesTransferred { get; set; }
    public Guid? LastRunId { get; set; }

    /// <summary>
    /// Problems that keep this configuration from being runnable: a missing name,
    /// source or destination, identical source and destination, and exclusion
    /// rules that are not valid.
    /// </summary>
    [JsonIgnore]
    public List<string> ValidationProblems
    {
        get
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(Name))
            {
                problems.Add(Strings.Profile_NeedsName);
            }

            if (string.IsNullOrWhiteSpace(SourcePath))
            {
                problems.Add(Strings.Profile_ChooseSource);
            }

            if (string.IsNullOrWhiteSpace(DestinationPath))
            {
                problems.Add(Strings.Profile_ChooseDestination);
            }

            // Compares text only: trailing separators are ignored and case is folded, so
            // "C:\Data\" and "c:\data" match. Links and relative forms are not resolved.
            if (!string.IsNullOrWhiteSpace(SourcePath)
             && string.Equals(Path.TrimEndingDirectorySeparator(SourcePath),
                              Path.TrimEndingDirectorySeparator(DestinationPath),
                              StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(Strings.Profile_SameFolders);
            }

            // Every invalid rule is reported, enabled or not, one entry per rule.
            foreach (var rule in ExclusionRules.Where(rule => !rule.IsValid))
            {
                problems.Add(string.Format(Strings.Profile_RuleHasNoValue, RuleKindText.DisplayName(rule.Kind)));
            }

            return problems;
        }
    }

    /// <summary>
    /// Rebuilds the whole problem list on each read.
    /// </summary>
    [JsonIgnore]
    public bool IsRunnable => ValidationProblems.Count == 0;

    /// <summary>
    /// The portable, non-secret settings recorded in run history for reproducibility.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string> ConfigurationSnapshot =>
        new()
        {
            ["mode"] = JsonNamingPolicy.CamelCase.ConvertName(Mode.ToString()),
            ["durability"] = JsonNamingPolicy.CamelCase.ConvertName(Durability.ToString()),
            ["verification"] = JsonNamingPolicy.CamelCase.ConvertName(Verification.ToString()),
            ["metadataPolicy"] = JsonNamingPolicy.CamelCase.ConvertName(MetadataPolicy.ToString()),
            ["hiddenFilePolicy"] = JsonNamingPolicy.CamelCase.ConvertName(HiddenFilePolicy.ToString()),
            ["onlineOnlyFiles"] = JsonNamingPolicy.CamelCase.ConvertName(OnlineOnlyFiles.ToString()),
            ["exclusionRuleCount"] = ExclusionRules.Count(rule => rule.IsEnabled).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["sourceVolumeName"] = SourceVolume?.VolumeName ?? "unknown",
            ["destinationVolumeName"] = DestinationVolume?.VolumeName ?? "unknown",
        };

    /// <summary>
    /// When null, the configuration snapshot records the volume name as "unknown".
    /// </summary>
    public VolumeIdentity? SourceVolume { get; set; }
    public VolumeIdentity? DestinationVolume { get; set; }

    /// <summary>An independent copy. Round-trips through the same serializer
    /// the config file uses, so it never diverges from what a save/load
    /// preserves.</summary>
    public SyncProfile Clone()
        => JsonSerializer.Deserialize<SyncProfile>(JsonSerializer.Serialize(this, ProfileJson.Options), ProfileJson.Options)!;

    /// <summary>A copy of this profile under a fresh identity: new id, new name,
    /// creation/modification set to now, and the last-run bookkeeping
    /// removed.</summary>
    public SyncProfile Duplicated(string name, Guid? id = null, DateTimeOffset? at = null)
    {
        // Works on a JSON tree so the last-run keys can be removed; on deserializing, those
        // properties keep their null defaults.
        var json = JsonNode.Parse(JsonSerializer.Serialize(this, ProfileJson.Options))!.AsObject();
        DateTimeOffset now = at ?? DateTimeOffset.Now;
        // The keys must match the camelCase names the options produce; if a property is renamed
        // and these strings are not, the old value is copied silently.
        json["id"] = (id ?? Guid.NewGuid()).ToString();
        json["name"] = name;
        // Serialized with the same options, so the dates have the same form as the rest of the
        // document.
        json["createdAt"] = JsonSerializer.SerializeToNode(now, ProfileJson.Options);
        json["modifiedAt"] = JsonSerializer.SerializeToNode(now, ProfileJson.Options);
        foreach (var last in new[] { "lastAnalysisDate", "lastSyncDate", "lastResult", "lastBytesTransferred", "lastFilesTransferred", "lastRunId" })
        {
            json.Remove(last);
        }

        return JsonSerializer.Deserialize<SyncProfile>(json, ProfileJson.Options)!;
    }
}

/// <summary>
/// JSON options shared by the on-disk formats of this app. Enum values are
/// written as lower camelCase strings (for example <c>"fullHash"</c>) so the
/// documents stay readable and stable across builds.
/// </summary>
public static class ProfileJson
{
    /// <summary>
    /// Shared by every caller. System.Text.Json freezes options after first use, so changing them
    /// later throws. allowIntegerValues still accepts enum values written as numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };
}
