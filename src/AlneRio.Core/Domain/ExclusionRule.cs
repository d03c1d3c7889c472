/*
 * Holds one user exclusion rule, made up of a kind, a value and two flags, and stores the kind in
 * JSON as its enum name. Id identifies a rule across edits, so Copy carries it over while a newly
 * built rule gets a fresh one. Defaults builds the starting set.
 */
using System.Text.Json.Serialization;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

public sealed class ExclusionRule
{
    [JsonConverter(typeof(JsonStringEnumConverter<RuleKind>))]
    public enum RuleKind
    {
        ExactRelativePath,
        FolderName,
        FileName,
        FileExtension,
        Glob,
    }

    /// <summary>
    /// Each construction draws a new Guid, so two rules with equal values stay distinct unless Copy
    /// passes the Id on.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public RuleKind Kind { get; set; }

    public string Value { get; set; } = "";
    public bool CaseSensitive { get; set; }
    public bool IsEnabled { get; set; } = true;

    public ExclusionRule()
    {
    }

    public ExclusionRule(RuleKind kind, string value,
                         bool caseSensitive = false, bool isEnabled = true)
    {
        Kind = kind;
        Value = value;
        CaseSensitive = caseSensitive;
        IsEnabled = isEnabled;
    }

    /// <summary>A rule with an empty value never excludes anything and is ignored.</summary>
    [JsonIgnore]
    public bool IsValid => !string.IsNullOrWhiteSpace(Value);

    /// <summary>
    /// Any kind value not listed here falls back to the glob description, just as RuleKindText
    /// names it.
    /// </summary>
    [JsonIgnore]
    public string DisplayDescription => Kind switch
    {
        RuleKind.ExactRelativePath => string.Format(Strings.Rule_DescribePath, Value),
        RuleKind.FolderName => string.Format(Strings.Rule_DescribeFolder, Value),
        RuleKind.FileName => string.Format(Strings.Rule_DescribeFile, Value),
        RuleKind.FileExtension => string.Format(Strings.Rule_DescribeExtension, Value),
        _ => string.Format(Strings.Rule_DescribeGlob, Value),
    };

    public ExclusionRule Copy() =>
        new ExclusionRule(Kind, Value, CaseSensitive, IsEnabled) { Id = Id };

    /// <summary>
    /// Builds a new list of new rules on every call, so callers can edit the result without
    /// changing later defaults.
    /// </summary>
    public static List<ExclusionRule> Defaults() =>
        new List<ExclusionRule>
        {
            // Local folder settings marker — meaningless off the workstation it
            // was created on.
            new ExclusionRule(RuleKind.FileName, ".directory"),
            new ExclusionRule(RuleKind.FolderName, ".sh_thumbnails"),
            new ExclusionRule(RuleKind.FolderName, ".thumbnails"),
            new ExclusionRule(RuleKind.Glob, "**/.fuse_hidden*"),
            new ExclusionRule(RuleKind.Glob, "**/.nfs*"),
        };
}
