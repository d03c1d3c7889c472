using System.Text.Json.Serialization;

namespace AlneRio.Core.Domain;

/// <summary>
/// A folder that belongs to a Windows cloud-files provider — OneDrive or another
/// client that has registered as a sync provider.
///
/// Two shapes exist, and they are not interchangeable:
///
/// <list type="bullet">
///   <item><see cref="CloudKind.SyncRoot"/> — an entire synchronisation root. Its
///         files are mostly <b>online-only</b> placeholders: names and timestamps
///         are real, the bytes are not until something opens them.</item>
///   <item><see cref="CloudKind.OnlineOnlyItems"/> — a folder <em>inside</em> a
///         synchronised tree that contains online-only files, most often reached
///         by expanding the tree.</item>
/// </list>
///
/// <para>The distinction decides what <em>skip</em> means. Under a whole sync
/// root, skipping is the entire job and costs nothing. Inside a tree, skipping
/// just the online-only subset of what you pointed at is a partial, silently
/// incomplete backup — the same trap the app already refuses for an archive
/// bundle treated as a folder.</para>
/// </summary>
public sealed record CloudFolderInfo
{
    /// <summary>
    /// Stored as the member name, so renaming a member changes what saved data must contain.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<CloudKind>))]
    public enum CloudKind
    {
        /// <summary>The volume itself is a sync root.</summary>
        SyncRoot,

        /// <summary>The folder contains online-only items but is not one.</summary>
        OnlineOnlyItems,
    }

    public required CloudKind Kind { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>
    /// The sync root's identifier. These identifiers take the form
    /// <c>{provider-id}!{user-sid}!{account-id}</c>, which is how the account name
    /// in <see cref="NameFromSyncRootId"/> is recovered.
    /// </summary>
    public string? SyncRootId { get; init; }

    public string? RootPath { get; init; }

    /// <summary>
    /// The account name inside a sync-root identifier, or <c>null</c> when there
    /// is none to take.
    ///
    /// Identifiers take the form <c>{provider}!{sid}!{account}</c>, and the third
    /// component is the only readable part. It is what tells two accounts on one
    /// provider apart, which the SID does not.
    /// </summary>
    public static string? NameFromSyncRootId(string syncRootId)
    {
        var components = syncRootId.Split('!');
        // With fewer than three components there is no account. Components past the third are
        // ignored, so "a!b!c!d" yields "c".
        var account = (components.Length >= 3 ? components[2] : "").Trim();
        // An account part that parses as a GUID is not readable, so it is treated as absent.
        return account.Length == 0 || Guid.TryParse(account, out _) ? null : account;
    }
}
