using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// The vocabulary for <see cref="ExclusionRule.RuleKind"/>.
///
/// This is part of the project file format, and it is tolerated rather than
/// enforced: the file is human-edited and may be hand-written on either OS, so an
/// unrecognised value degrades to matching nothing (see <see cref="RulePathMatcher"/>) instead of failing
/// the load. The enum labels stay English by design — only the display string is
/// localised.
/// </summary>
public static class RuleKindText
{
    /// <summary>
    /// Any value that is not a named kind is labelled as a glob, matching the display fallback in
    /// ExclusionRule.
    /// </summary>
    public static string DisplayName(this ExclusionRule.RuleKind kind) => kind switch
    {
        ExclusionRule.RuleKind.ExactRelativePath => Strings.RuleKind_Path,
        ExclusionRule.RuleKind.FolderName => Strings.RuleKind_Folder,
        ExclusionRule.RuleKind.FileName => Strings.RuleKind_File,
        ExclusionRule.RuleKind.FileExtension => Strings.RuleKind_Extension,
        _ => Strings.RuleKind_Glob,
    };

    /// <summary>
    /// Apart from the path example, these samples are literals and are not localised.
    /// </summary>
    public static string Placeholder(this ExclusionRule.RuleKind kind) => kind switch
    {
        ExclusionRule.RuleKind.ExactRelativePath => Strings.RuleKind_PathExample,
        ExclusionRule.RuleKind.FolderName => "node_modules",
        ExclusionRule.RuleKind.FileName => "Thumbs.db",
        ExclusionRule.RuleKind.FileExtension => "tmp",
        _ => "**/*.cache",
    };
}
