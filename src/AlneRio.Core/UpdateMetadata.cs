using System.Security.Cryptography;

namespace AlneRio.Core;

/// <summary>One installable package of a release.</summary>
public sealed record UpdatePackage(PackageFormat Format, Uri File, long Length, string Sha256, byte[] Signature);

/// <summary>A release that has not been installed yet.</summary>
public sealed record UpdateInfo(
	Version Version,
	string DisplayVersion,
	Uri Download,
	Uri Notes,
	IReadOnlyList<UpdatePackage> Packages,
	bool Critical = false)
{
	/// <summary>The signed package of the given format, when the release published one.</summary>
	public UpdatePackage? PackageFor(PackageFormat? format)
		=> format is { } f ? Packages.FirstOrDefault(package => package.Format == f) : null;
}

/// <summary>
/// Manifest holds the raw text only with an Available result.
/// </summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update = null, string? Manifest = null);

/// <summary>Reads release manifests and verifies downloaded packages.</summary>
public static class UpdateManifest
{
	public const string Site = "https://belsarel.com";

	/// <summary>The address an updater on this platform asks first.</summary>
	public static Uri ServerAddress(string platform, Uri? origin = null)
		=> new(origin ?? new Uri(Site), $"/api/v1/updates/{platform}");

	/// <summary>The published file for this platform.</summary>
	public static Uri Address(string platform, Uri? origin = null)
		=> new(origin ?? new Uri(Site), $"/updates/{platform}.json");

	/// <summary>
	/// The same normalization <see cref="IsNewer"/> compares by, for callers that must
	/// compare versions for ordering rather than asking "is X newer than Y".
	/// </summary>
	public static Version Normalize(Version version)
		=> new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

	/// <summary>
	/// A release version from manifest text of one to four dot-separated numbers;
	/// missing parts count as zero.
	/// </summary>
	public static Version? ParseVersion(string text)
	{
		var parts = (text ?? "").Trim().Split('.');
		if (parts.Length is < 1 or > 4)
			return null;
		var numbers = new int[4];
		for (var index = 0; index < parts.Length; index++)
		{
			// NumberStyles.None rejects signs, spaces and empty parts, so "1..2", "-1" and "" give
			// null. Values past int.MaxValue also fail.
			if (!int.TryParse(parts[index], System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out numbers[index]))
				return null;
		}
		return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
	}

	/// <summary>Whether the candidate is a release the installed version should move to.</summary>
	public static bool IsNewer(Version candidate, Version current)
		=> Normalize(candidate) > Normalize(current);

	/// <summary>A release version as its manifest text: the package release becomes the revision.</summary>
	public static string Format(Version version)
		=> version.Revision > 0 ? version.ToString(4) : version.ToString(3);

	/// <summary>Interprets a manifest, keeping only what one is needed to offer and verify.</summary>
	public static UpdateCheck Read(string json, Version current, Version kernel, Uri? origin = null)
	{
		try
		{
			using var document = System.Text.Json.JsonDocument.Parse(json);
			var root = document.RootElement;
			if (root.ValueKind != System.Text.Json.JsonValueKind.Object
				|| ParseVersion(Text(root, "version")) is not { } release)
				return new UpdateCheck(UpdateStatus.Failed);

			var releaseNumber = root.TryGetProperty("package_release", out var packageRelease)
				&& packageRelease.ValueKind == System.Text.Json.JsonValueKind.Number
				&& packageRelease.TryGetInt32(out var parsed)
				&& parsed > 0 ? parsed : 0;
			var candidate = new Version(release.Major, release.Minor, release.Build, releaseNumber);

			// A release that needs a newer system than kernel reports UpToDate rather than Failed,
			// so it is never offered. A missing or unparsable minimum_os sets no limit.
			if (ParseVersion(Text(root, "minimum_os")) is { } minimumOs
				&& Normalize(minimumOs) > Normalize(kernel))
				return new UpdateCheck(UpdateStatus.UpToDate);
			if (!IsNewer(candidate, current))
				return new UpdateCheck(UpdateStatus.UpToDate);

			var critical = root.TryGetProperty("critical", out var flag)
				&& flag.ValueKind == System.Text.Json.JsonValueKind.True;
			var fallbackDownload = new Uri(origin ?? new Uri(Site), "/download");
			var fallbackNotes = new Uri(origin ?? new Uri(Site), "/whats-new");
			return new UpdateCheck(UpdateStatus.Available,
				new UpdateInfo(candidate, Format(release), Link(Text(root, "download"), fallbackDownload, origin),
					Link(Text(root, "notes"), fallbackNotes, origin), Packages(root, origin), critical), json);
		}
		catch (System.Text.Json.JsonException)
		{
			// Only malformed JSON becomes Failed; other exceptions reach the caller.
			return new UpdateCheck(UpdateStatus.Failed);
		}
	}

	private static List<UpdatePackage> Packages(System.Text.Json.JsonElement manifest, Uri? origin)
	{
		var packages = new List<UpdatePackage>();
		if (!manifest.TryGetProperty("files", out var files)
			|| files.ValueKind != System.Text.Json.JsonValueKind.Array)
			return packages;
		foreach (var file in files.EnumerateArray())
		{
			// Entries that are not objects, or that have an unknown or repeated format, an
			// untrusted address or a non-positive length, are skipped. The first entry of each
			// format wins.
			if (file.ValueKind != System.Text.Json.JsonValueKind.Object
				|| PackageFormats.Parse(Text(file, "format")) is not { } format
				|| packages.Any(package => package.Format == format)
				|| !IsTrusted(Text(file, "file"), origin, out var address)
				|| !file.TryGetProperty("length", out var length)
				|| length.ValueKind != System.Text.Json.JsonValueKind.Number
				|| !length.TryGetInt64(out var size)
				|| size <= 0)
				continue;
			var sha = Text(file, "sha256");
			// The hash must be exactly 64 hex characters, and it is stored lower-case.
			if (sha is null || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
				continue;
			byte[] signature;
			try
			{
				signature = Convert.FromBase64String(Text(file, "ed_signature") ?? "");
			}
			catch (FormatException)
			{
				continue;
			}
			// Signatures of any other length are skipped here.
			if (signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize)
				continue;
			packages.Add(new UpdatePackage(format, address, size, sha.ToLowerInvariant(), signature));
		}
		return packages;
	}

	/// <summary>The link when the updater can trust it, otherwise the fallback.</summary>
	public static Uri? Link(string? text, Uri? fallback, Uri? origin = null)
		=> IsTrusted(text, origin, out var uri) ? uri : fallback;

	/// <summary>
	/// Whether the text is a link the updater may fetch a package or notes from: an absolute
	/// HTTPS address on the default port at belsarel.com or one of its subdomains. When an
	/// origin is given, only links with the origin's scheme, host and port are trusted.
	/// </summary>
	public static bool IsTrusted(string? text, Uri? origin, out Uri uri)
	{
		if (!Uri.TryCreate(text, UriKind.Absolute, out uri!))
			return false;
		// With an origin, its scheme, host and port alone decide, and the HTTPS and belsarel.com
		// rules no longer apply.
		if (origin is not null)
			return uri.Scheme == origin.Scheme && uri.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase)
				&& uri.Port == origin.Port;
		// The leading dot keeps a host such as xbelsarel.com from matching, so only belsarel.com
		// itself or its subdomains pass.
		return uri.Scheme == Uri.UriSchemeHttps
			&& uri.IsDefaultPort
			&& (uri.Host.Equals("belsarel.com", StringComparison.OrdinalIgnoreCase)
				|| uri.Host.EndsWith(".belsarel.com", StringComparison.OrdinalIgnoreCase));
	}

	private static string? Text(System.Text.Json.JsonElement element, string name)
		=> element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
			? value.GetString() : null;
}

/// <summary>
/// Verifies release packages against BelsaRel's public Ed25519 key: the package's length,
/// its SHA-256 hash and the manifest's ed_signature over the package bytes.
/// </summary>
public static class UpdateSignature
{
	/// <summary>BelsaRel's update key, base64.</summary>
	public static readonly byte[] PublicKey
		= Convert.FromBase64String("mvxH+kZawfRNLIkMYJw7Nam8EIHSlyuPE6nfr4kM+bU=");

	public static bool Verify(byte[] data, UpdatePackage package, byte[]? publicKey = null)
	{
		publicKey ??= PublicKey;
		if (data.Length != package.Length || publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize)
			return false;
		// The comparison ignores case because ToHexString yields upper-case, while a hash passed
		// in directly may be either.
		if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))
			.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
			return false;
		return VerifySignature(data, package.Signature, publicKey);
	}

	public static bool VerifySignature(byte[] data, byte[] signature, byte[] publicKey)
	{
		if (signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
			|| publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize)
			return false;
		try
		{
			// Any exception from the library counts as a failed verification.
			return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, data, 0, data.Length);
		}
		catch (Exception)
		{
			return false;
		}
	}
}
