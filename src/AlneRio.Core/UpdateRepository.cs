namespace AlneRio.Core;

/// <summary>Fetches the release manifest, on this platform or the shared one.</summary>
/// <param name="server">The platform address the updater asks first.</param>
/// <param name="published">The published file, asked when the platform address gives no usable answer.</param>
public sealed class UpdateChecker(HttpClient http, Uri server, Uri published, Uri? origin = null)
{
	public async Task<UpdateCheck> CheckAsync(Version current, Version kernel, CancellationToken cancel = default)
	{
		// The platform address is asked first; its answer stands whenever it could be read,
		// and only otherwise is the published file asked.
		var check = await CheckAsync(server, current, kernel, cancel).ConfigureAwait(false);
		return check.Status is UpdateStatus.UpToDate or UpdateStatus.Available
			? check
			: await CheckAsync(published, current, kernel, cancel).ConfigureAwait(false);
	}

	private async Task<UpdateCheck> CheckAsync(Uri address, Version current, Version kernel, CancellationToken cancel)
	{
		string json;
		try
		{
			using var response = await http.GetAsync(address, cancel).ConfigureAwait(false);
			// Any status but 200, even another success code, counts as Failed.
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
				return new UpdateCheck(UpdateStatus.Failed);
			json = System.Text.Encoding.UTF8.GetString(
				await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false));
		}
		catch (HttpRequestException)
		{
			return new UpdateCheck(UpdateStatus.Offline);
		}
		catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
		{
			return new UpdateCheck(UpdateStatus.Offline);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return new UpdateCheck(UpdateStatus.Failed);
		}
		return UpdateManifest.Read(json, current, kernel, origin);
	}
}

/// <summary>Downloads a release package and fails closed unless it matches the trusted signature.</summary>
public sealed class UpdateDownloader(HttpClient http, byte[]? publicKey = null)
{
	/// <summary>How long a download may go with no data before it is abandoned; a slow link is not a stall, a frozen one is.</summary>
	public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

	/// <returns>Path of the verified package; the caller installs it.</returns>
	public async Task<string> DownloadAsync(
		UpdatePackage package,
		string folder,
		IProgress<double>? progress = null,
		CancellationToken cancel = default)
	{
		// Every read runs under a token the stall timer cancels, so a connection that goes
		// silent fails instead of leaving the updater downloading forever.
		using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
		stalled.CancelAfter(Stall);
		using var response = await http.GetAsync(package.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token)
			.ConfigureAwait(false);
		if (response.StatusCode != System.Net.HttpStatusCode.OK)
			throw new HttpRequestException($"{package.File} answered {(int)response.StatusCode}.");
		// A missing Content-Length is allowed, since the read below checks the real length.
		if (response.Content.Headers.ContentLength is { } advertized && advertized != package.Length)
			throw new InvalidDataException("The package on belsarel.com is not the one the update file describes.");
		// The package is held in one array, whose length cannot exceed int.MaxValue.
		if (package.Length > int.MaxValue)
			throw new InvalidDataException("The package is too large.");

		var data = new byte[package.Length];
		await using var body = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false);
		var received = 0;
		while (received < data.Length)
		{
			var read = await body.ReadAsync(data.AsMemory(received), stalled.Token).ConfigureAwait(false);
			if (read == 0)
				break;
			received += read;
			// Restarting the timer after each chunk bounds the silence between reads, not the
			// length of the whole download.
			stalled.CancelAfter(Stall);
			progress?.Report((double)received / data.Length);
		}
		// One more read must return nothing, so a body longer than the package length is rejected
		// too.
		if (received != data.Length || await body.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false) != 0)
			throw new InvalidDataException("The package on belsarel.com is not the one the update file describes.");
		if (!UpdateSignature.Verify(data, package, publicKey))
			throw new InvalidDataException("The package is not signed with BelsaRel's update key.");

		Directory.CreateDirectory(folder);
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		var extension = PackageFormats.Extension(package.Format);
		var name = Path.GetFileName(package.File.AbsolutePath);
		// A name is kept only if it ends in the format's extension and uses just letters, digits
		// and . _ - +. Otherwise update plus the extension is used, so the file stays inside
		// folder.
		if (name.Length == 0 || !name.EndsWith(extension, StringComparison.Ordinal)
			|| name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '_' and not '-' and not '+'))
			name = "update" + extension;
		var path = Path.Combine(folder, name);
		// The file is written only after verification, and the stall token no longer applies here.
		await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
		return path;
	}
}
