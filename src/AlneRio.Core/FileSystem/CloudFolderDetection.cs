using System.Text.Json;
using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

// Decides whether a folder lives in a cloud-synced location.
//
// Two provider families:
//
//   mounts     — FUSE cloud mounts (rclone, OneDriver, google-drive-ocamlfuse, …).
//                Detected by the filesystem type of the mount containing the folder.
//   sync roots — folders a desktop client syncs itself (Nextcloud, ownCloud, Dropbox,
//                OneDrive). Detected through each client's own config file.
//
// A cloud mount match takes precedence over a registered sync root. Reading the
// clients' configs is read-only; nothing here writes to them.

/// <summary>
/// One registered sync root. Tests hand these straight to <c>Detect</c>; production
/// reads them through <see cref="CloudFolderDetection.RegisteredSyncRoots"/>.
/// </summary>
internal sealed record SyncRootRegistration(string Id, string RootPath, string DisplayName);

internal static class CloudFolderDetection
{
	public static CloudFolderInfo Detect(string canonicalPath)
	    => Detect(canonicalPath, RegisteredSyncRoots(), Mounts.All());

	/// <summary>Detection with registrations and mounts injected.</summary>
	public static CloudFolderInfo Detect(string canonicalPath, IEnumerable<SyncRootRegistration> registrations, IEnumerable<MountInfo> mounts)
	{
		var allMounts = mounts.ToList();

		// A cloud mount decides first: its filesystem type identifies the provider.
		var mount = Mounts.Containing(canonicalPath, allMounts);
		// Only a mount whose filesystem type is listed counts; any other mount falls through to
		// the sync-root check. Types are compared case-sensitively.
		if (mount is not null && CloudMountTypes.TryGetValue(mount.FileSystemType, out var provider))
		    return new CloudFolderInfo
		    {
		        Kind = CloudFolderInfo.CloudKind.SyncRoot,
		        DisplayName = mount.Source.Length > 0 ? $"{provider} ({mount.Source.TrimEnd(':')})" : provider,
		        SyncRootId = $"{provider}!{mount.Source}",
		        RootPath = PathRules.Normalize(mount.MountPoint)
		    };

		// Sync roots: the deepest registered root that contains the folder.
		var root = registrations.Where(candidate => candidate.RootPath.Length > 0 && PathRules.IsSameOrInside(canonicalPath, candidate.RootPath))
		    .MaxBy(candidate => PathRules.Normalize(candidate.RootPath).Length);
		// Null means the folder is not cloud-synced.
		if (root is null)
		    return null;
		return new CloudFolderInfo
		{
		    Kind = CloudFolderInfo.CloudKind.SyncRoot,
		    DisplayName = DisplayName(root.DisplayName, CloudFolderInfo.NameFromSyncRootId(root.Id), root.RootPath),
		    SyncRootId = root.Id,
		    RootPath = PathRules.Normalize(root.RootPath)
		};
	}

	/// <summary>
	/// Display name with graceful degradation: the client's own name, then the
	/// provider's name, then the folder's last segment (or the whole path).
	/// </summary>
	public static string DisplayName(string displayName, string providerName, string folder)
	{
		// Null or whitespace-only names fall through to the next choice.
		if (displayName?.Trim() is { Length: > 0 } d)
		    return d;
		if (providerName?.Trim() is { Length: > 0 } p)
		    return p;
		var norm = PathRules.Normalize(folder);
		var leaf = Path.GetFileName(norm);
		// A root path such as "/" has no last segment, so the whole normalized path is shown.
		return leaf.Length > 0 ? leaf : norm;
	}

	// Filesystem types that mean "this is a cloud mount", mapped to the provider name.
	private static readonly Dictionary<string, string> CloudMountTypes = new(StringComparer.Ordinal)
	{
	    ["fuse.rclone"] = "rclone",
	    ["fuse.onedriver"] = "OneDrive",
	    ["fuse.google-drive-ocamlfuse"] = "Google Drive",
	    ["fuse.gcsfuse"] = "Google Cloud Storage",
	    ["fuse.s3fs"] = "Amazon S3"
	};

	// ---- Sync roots: read from each client's config ------------------------------

	/// <summary>
	/// Every registered sync root on this machine, read from each client's own config.
	/// Missing configs mean no roots — never an error.
	/// </summary>
	public static IReadOnlyList<SyncRootRegistration> RegisteredSyncRoots()
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		// An empty XDG_CONFIG_HOME is treated as unset, as the XDG rules require.
		var configHome = xdg is { Length: > 0 } ? xdg : Path.Join(home, ".config");

		var all = new List<SyncRootRegistration>();
		all.AddRange(FromQtClient(Path.Join(configHome, "Nextcloud", "nextcloud.cfg"), "Nextcloud"));
		all.AddRange(FromQtClient(Path.Join(configHome, "ownCloud", "owncloud.cfg"), "ownCloud"));
		// Dropbox keeps info.json under the home folder, not the config home.
		all.AddRange(FromDropbox(Path.Join(home, ".dropbox", "info.json")));
		all.AddRange(FromOneDrive(Path.Join(configHome, "onedrive", "config"), home));
		// Order matters: when two roots have equal length, Detect's MaxBy keeps the first, so
		// Nextcloud wins over ownCloud, Dropbox and OneDrive.
		return all;
	}

	// [Accounts] section, keys shaped  <account>\Folders\<id>\localPath  ->  value.
	// The folder id alone does not say which account it belongs to, so the id is
	// built from the account's user and host (or host, or account key) instead.
	internal static IEnumerable<SyncRootRegistration> FromQtClient(string configPath, string provider)
	{
		if (!TryReadLines(configPath, out var lines))
		    return [];
		return ParseQtClient(lines, provider);
	}

	internal static IEnumerable<SyncRootRegistration> ParseQtClient(IEnumerable<string> lines, string provider)
	{
		var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
		var inAccounts = false;
		foreach (var raw in lines)
		{
		    var line = raw.Trim();
		    // Any section header resets the flag, so only keys inside [Accounts] are collected.
		    if (line.StartsWith('['))
		    { inAccounts = line == "[Accounts]"; continue; }
		    if (!inAccounts) continue;
		    var eq = line.IndexOf('=');
		    // Lines with no '=' or an empty key are skipped.
		    if (eq <= 0) continue;
		    // A repeated key overwrites the earlier value.
		    pairs[line[..eq].Trim()] = line[(eq + 1)..].Trim();
		}

		var found = new List<SyncRootRegistration>();
		foreach (var (key, folder) in pairs)
		{
		    var parts = key.Split('\\');
		    // For example, "0\Folders\1\localPath" splits into account "0", kind "Folders", id
		    // "1", "localPath".
		    if (parts.Length != 4 || parts[3] != "localPath" || folder.Length == 0) continue;
		    if (parts[1] is not ("Folders" or "FoldersWithPlaceholders" or "Multifolders")) continue;

		    var account = parts[0];
		    var url = pairs.GetValueOrDefault(account + "\\url", "");
		    // dav_user is preferred over user.
		    var user = pairs.GetValueOrDefault(account + "\\dav_user", pairs.GetValueOrDefault(account + "\\user", ""));
		    // A url that does not parse is used whole as the host.
		    var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
		    // The identity is "user@host", else the host, else the bare account key.
		    var identity = user.Length > 0 && host.Length > 0 ? $"{user}@{host}" : host.Length > 0 ? host : account;
		    found.Add(new SyncRootRegistration($"{provider}!{identity}", PathRules.Normalize(folder), provider));
		}
		return found;
	}

	// Dropbox: one root per account object in info.json, at its "path".
	internal static IEnumerable<SyncRootRegistration> FromDropbox(string infoPath)
	{
		var found = new List<SyncRootRegistration>();
		try
		{
		    if (!File.Exists(infoPath)) return found;
		    using var doc = JsonDocument.Parse(File.ReadAllText(infoPath));
		    foreach (var account in doc.RootElement.EnumerateObject())
		    {
		        // Top-level members that are not objects are skipped.
		        if (account.Value.ValueKind != JsonValueKind.Object) continue;
		        if (!account.Value.TryGetProperty("path", out var pathElement)) continue;
		        var folder = pathElement.GetString();
		        if (folder is { Length: > 0 })
		            found.Add(new SyncRootRegistration($"Dropbox!{account.Name}", PathRules.Normalize(folder), "Dropbox"));
		    }
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
		    // An unreadable or malformed info.json yields the roots found so far.
		}
		return found;
	}

	// OneDrive client: config holds  sync_dir = "~/OneDrive" — with no sync_dir line
	// the default is ~/OneDrive. Single-account; the registration id carries the
	// config directory's path.
	internal static IEnumerable<SyncRootRegistration> FromOneDrive(string configPath, string home)
	{
		// Without a config file there is no OneDrive root, even if ~/OneDrive exists.
		if (!TryReadLines(configPath, out var lines))
		    return [];
		var folder = Path.Join(home, "OneDrive");
		foreach (var raw in lines)
		{
		    var line = raw.Trim();
		    if (line.StartsWith('#') || !line.StartsWith("sync_dir", StringComparison.Ordinal)) continue;
		    var eq = line.IndexOf('=');
		    if (eq < 0) continue;
		    // For example, sync_dir = "~/Cloud" becomes home + "/Cloud". If there are several
		    // sync_dir lines, the last one wins.
		    var value = line[(eq + 1)..].Trim().Trim('"');
		    if (value.StartsWith('~')) value = home + value[1..];
		    // An empty value keeps the previous folder, or the default.
		    if (value.Length > 0) folder = value;
		}
		// If the config file exists, this always yields exactly one root.
		return [new SyncRootRegistration("OneDrive!" + PathRules.Normalize(Path.GetDirectoryName(configPath) ?? configPath), PathRules.Normalize(folder), "OneDrive")];
	}

	// Missing or unreadable is the common case, never an error.
	private static bool TryReadLines(string path, out string[] lines)
	{
		try
		{
		    if (File.Exists(path))
		    { lines = File.ReadAllLines(path); return true; }
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
		lines = [];
		return false;
	}
}
