using System.Text.RegularExpressions;
using AlneRio.Core.Domain;

namespace AlneRio.Core.Filtering;

/// <summary>
/// Whether one <see cref="ExclusionRule"/> matches a source-relative path. A rule of a kind this build does not
/// know, a disabled rule and a rule with no value match nothing.
/// </summary>
public static class RulePathMatcher
{
    public static bool Matches(ExclusionRule rule, RelativePath path, bool isDirectory)
    {
        // The root never matches, so no rule can exclude the whole source.
        if (!rule.IsEnabled || !rule.IsValid || path.IsRoot)
        {
            return false;
        }

        var comparison = rule.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The value loses surrounding whitespace. ExactRelativePath also drops outer slashes, so
        // "/build/" equals "build". FileExtension drops leading dots, so ".log" equals "log".
        var value = rule.Value.Trim();
        return rule.Kind switch
        {
            ExclusionRule.RuleKind.ExactRelativePath => string.Equals(path.Value, value.Trim('/'), comparison),
            ExclusionRule.RuleKind.FolderName => isDirectory && string.Equals(path.LastComponent, value, comparison),
            ExclusionRule.RuleKind.FileName => !isDirectory && string.Equals(path.LastComponent, value, comparison),
            ExclusionRule.RuleKind.FileExtension => !isDirectory && string.Equals(path.Extension, value.TrimStart('.'), comparison),
            // A pattern without a '/' is matched against the name at any depth, one with a '/' against the whole path.
            ExclusionRule.RuleKind.Glob => Regex.IsMatch(value.Contains('/') ? path.Value : path.LastComponent, GlobPattern(value),
                RegexOptions.CultureInvariant | (rule.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase)),
            _ => false,
        };
    }

    /// <summary>'*' and '?' stay within one name; "**/" spans any number of folders, none included.</summary>
    private static string GlobPattern(string glob) =>
        "^" + Regex.Escape(glob.Trim('/'))
            .Replace(@"\*\*/", "(?:.*/)?", StringComparison.Ordinal)
            .Replace(@"\*\*", ".*", StringComparison.Ordinal)
            .Replace(@"\*", "[^/]*", StringComparison.Ordinal)
            .Replace(@"\?", "[^/]", StringComparison.Ordinal) + "$";
}
