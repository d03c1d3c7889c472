using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// The vocabulary for <see cref="OnlineOnlyPolicy"/>, kept in Core so the project
/// file and the log record the policy under the same names the screen uses.
/// </summary>
public static class OnlineOnlyPolicyText
{
    /// <summary>
    /// Unknown values fall back to the skip wording, so they read like WarnAndSkip.
    /// </summary>
    public static string DisplayName(this OnlineOnlyPolicy policy) => policy switch
    {
        OnlineOnlyPolicy.Download => Strings.OnlineOnly_Download,
        OnlineOnlyPolicy.WarnAndSkip => Strings.OnlineOnly_Skip,
        _ => Strings.OnlineOnly_Skip,
    };

    /// <summary>
    /// Same fallback as DisplayName: unknown values read like WarnAndSkip.
    /// </summary>
    public static string Summary(this OnlineOnlyPolicy policy) => policy switch
    {
        OnlineOnlyPolicy.Download => Strings.OnlineOnly_DownloadSummary,
        OnlineOnlyPolicy.WarnAndSkip => Strings.OnlineOnly_SkipSummary,
        _ => Strings.OnlineOnly_SkipSummary,
    };
}
