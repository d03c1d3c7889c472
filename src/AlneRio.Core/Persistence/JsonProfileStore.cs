using System.Text.Json;
using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>An existing <c>profiles.json</c> could not be read — it is corrupt, not merely absent.</summary>
/// <remarks>
/// This persistence failure is not fatal to a run: syncing goes on with the configuration that was already
/// loaded. The file is moved aside, and the message tells the operator where it went and whether a
/// backup exists.
/// </remarks>
/// <param name="Detail">Why the file could not be read.</param>
/// <param name="KeptAsPath">The timestamped name the bad file was moved to, if it could be moved.</param>
/// <param name="BackupPath">The rolling backup, if one existed.</param>
public sealed record ProfilesUnreadable(string Detail, string? KeptAsPath, string? BackupPath) : SyncError
{
    /// <inheritdoc/>
    public override string Message
    {
        get
        {
            // The set-aside wording names the moved file. The other wording is used when the file
            // could not be moved.
            var head = KeptAsPath is { } kept
                ? string.Format(Resources.Strings.Profiles_SetAside, Path.GetFileName(kept), Detail)
                : string.Format(Resources.Strings.Profiles_NotRead, Detail);
            return BackupPath is { } backup
                ? head + " " + string.Format(Resources.Strings.Profiles_BackupKept, Path.GetFileName(backup))
                : head;
        }
    }

    /// <inheritdoc/>
    public override string LogCode => "profile_store_unreadable";

    /// <inheritdoc/>
    public override bool IsFatalToRun => false;
}

/// <summary>
/// <see cref="IProfileStore"/> backed by a JSON file.
/// </summary>
/// <remarks>
/// <para>
/// <b>Saves are atomic: write a temporary file in the same directory, flush it to disk, then swap it in.</b>
/// The previous file is kept as <c>profiles.json.bak</c>.
/// </para>
/// </remarks>
public sealed class JsonProfileStore(string? filePath = null) : IProfileStore
{
    /// <summary>The format <see cref="Save"/> writes.</summary>
    public const int CurrentVersion = 1;

    private readonly Lock _lock = new();
    /// <summary>
    /// True only while an unreadable file that could not be moved sits at FilePath. While it is
    /// set, Save must not overwrite that file.
    /// </summary>
    private bool _unreadFileInPlace;

    /// <summary>The shared per-user file: <c>%APPDATA%\AlneRio\profiles.json</c>.</summary>
    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "AlneRio", "profiles.json");

    /// <summary>Where this store reads and writes.</summary>
    public string FilePath { get; } = filePath ?? DefaultFilePath;

    /// <summary>The previous file, kept next to <see cref="FilePath"/> as <c>profiles.json.bak</c>.</summary>
    public string BackupFilePath => FilePath + ".bak";

    /// <inheritdoc/>
    /// <remarks>
    /// A <b>missing</b> file is a first run, not an error.
    /// A file that exists but cannot be read, or parses to something this build does not recognise,
    /// throws a <see cref="ProfilesUnreadable"/> error — the file is moved aside first
    /// (<c>profiles.json.corrupt-&lt;timestamp&gt;</c>), so a later save cannot overwrite it.
    /// </remarks>
    /// <exception cref="SyncException"><c>profiles.json</c> is corrupt. It has been set aside if possible.</exception>
    public IReadOnlyList<SyncProfile> LoadAll()
    {
        // Serialises loads and saves within this instance only. Other instances or processes using
        // the same file are not coordinated.
        using var held = _lock.EnterScope();
        if (!File.Exists(FilePath))
        {
            // A missing file leaves nothing to protect, so a previously blocked save is released.
            _unreadFileInPlace = false;
            return [];
        }
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Read failures also go through Unreadable, which tries to move the file aside before
            // throwing.
            throw Unreadable(e.Message);
        }
        try
        {
            var loaded = Parse(bytes);
            _unreadFileInPlace = false;   // a readable file is back; it is safe to write to it again
            return loaded;
        }
        catch (Exception e) when (
            e is JsonException or NotSupportedException or FormatException or InvalidOperationException or ArgumentException or OverflowException)
        {
            throw Unreadable(e.Message);
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Writes a temporary file, flushes it, then swaps it in. The previous file is kept as
    /// <c>profiles.json.bak</c> — through <see cref="File.Replace(string, string, string?, bool)"/>,
    /// with a plain move-over-copy fallback for file systems that lack the replace primitive.
    /// </remarks>
    /// <exception cref="SyncException">
    /// <c>profiles.json</c> was corrupt and could not be set aside (it is locked or the media is read-only), so
    /// writing would have destroyed it; nothing has been written. Or the file could not be written or swapped in.
    /// </exception>
    public void Save(IReadOnlyList<SyncProfile> profiles)
    {
        using var held = _lock.EnterScope();
        // Retries moving the unreadable file aside. If it still cannot move, nothing is written.
        if (_unreadFileInPlace && File.Exists(FilePath) && SetAside() is null)
        {
            throw new SyncError.ProfileStoreFailure(
                string.Format(Resources.Strings.Profiles_SaveBlocked, Path.GetFileName(FilePath))).ToException();
        }
        _unreadFileInPlace = false;
        var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath))!;
        // A unique name in the same directory means concurrent saves never share a temporary file,
        // and the swap stays on one volume.
        var temporary = Path.Combine(directory, $"{Path.GetFileName(FilePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(directory);
            var document = new ProfileDocument { Version = CurrentVersion, Profiles = [.. profiles] };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(document, ProfileJson.Options);
            // CreateNew fails rather than truncating if the name already exists.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);   // make it durable before it can ever replace the old file
            }
            // Called after the stream is disposed, so the temporary file is closed before it is
            // swapped in.
            Publish(temporary);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The temporary file is removed so that failed saves leave nothing beside the
            // profiles.
            TryDelete(temporary);
            throw new SyncError.ProfileStoreFailure(e.Message).ToException();
        }
    }

    private void Publish(string temporary)
    {
        // On the first save there is nothing to back up, so a plain move is enough.
        if (!File.Exists(FilePath))
        {
            File.Move(temporary, FilePath);
            return;
        }
        try
        {
            // Moves the old file to the backup name and the new one into place in one call.
            File.Replace(temporary, FilePath, BackupFilePath, ignoreMetadataErrors: true);
        }
        catch (IOException)
        {
            // File.Replace is not supported everywhere. Fall back to keeping the previous file as the backup
            // and moving the new one over it.
            File.Copy(FilePath, BackupFilePath, overwrite: true);
            // The backup copy is made before the move, so a failed move still leaves the old file
            // in place with its copy beside it.
            File.Move(temporary, FilePath, overwrite: true);
        }
    }

    private static List<SyncProfile> Parse(byte[] data)
    {
        // Skips a leading UTF-8 byte order mark (three bytes), so files saved with one still
        // parse.
        using var document = JsonDocument.Parse(data.AsSpan().StartsWith("\uFEFF"u8) ? data.AsMemory(3) : data);
        var root = document.RootElement;
        // The root must be an object with a profiles array. A bare array or a missing list counts
        // as corrupt.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("profiles", out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException(Resources.Strings.Profiles_NoList);
        }
        // A missing or non-integer version, or one at or below CurrentVersion, is read without
        // comment.
        if (root.TryGetProperty("version", out var version) && version.TryGetInt32(out var major) && major > CurrentVersion)
        {
            // Written by a newer build: warn about the mismatch rather than fail.
            System.Diagnostics.Trace.TraceWarning($"AlneRio: profiles.json is version {major}, this version writes {CurrentVersion}.");
        }
        var profiles = new List<SyncProfile>(array.GetArrayLength());
        foreach (var element in array.EnumerateArray())
        {
            // A null entry in the array makes the whole file corrupt rather than being skipped.
            profiles.Add(JsonSerializer.Deserialize<SyncProfile>(element, ProfileJson.Options) ?? throw new JsonException(Resources.Strings.Profiles_NoList));
        }
        return profiles;
    }

    private SyncException Unreadable(string detail)
    {
        var kept = SetAside();
        _unreadFileInPlace = kept is null;   // a file left in place is one Save must not overwrite
        // The backup is reported only if it exists at this moment.
        var backup = File.Exists(BackupFilePath) ? BackupFilePath : null;
        return new ProfilesUnreadable(detail, kept, backup).ToException();
    }

    /// <summary>
    /// Moves an unreadable file aside so it is preserved next to <see cref="FilePath"/>.
    /// </summary>
    /// <returns>
    /// The path the file was moved to, or <see langword="null"/> when it could not be moved — it is locked, or
    /// the media is read-only. The caller must then treat it as still in place, because <see cref="JsonProfileStore.Save"/>
    /// would otherwise overwrite it.
    /// </returns>
    private string? SetAside()
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath))!;
        var stem = Path.GetFileNameWithoutExtension(FilePath);
        var extension = Path.GetExtension(FilePath);
        // Local time to the second. Names come out as profiles.corrupt-<stamp>.json, then
        // profiles.corrupt-<stamp>-2.json, up to -100.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // Start at ".corrupt" and only add a sequence when that name already exists.
        for (var sequence = 0; sequence < 100; sequence++)
        {
            var suffix = sequence == 0 ? string.Empty : $"-{sequence + 1}";
            var candidate = Path.Combine(directory, $"{stem}.corrupt-{stamp}{suffix}{extension}");
            if (File.Exists(candidate))
            {
                continue;
            }
            try
            {
                // Move never overwrites, so a name taken in the meantime throws, and the first
                // catch moves on to the next candidate.
                File.Move(FilePath, candidate);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
                // A concurrent writer claimed it; try the next one.
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Locked or read-only: the file stays where it is.
                System.Diagnostics.Trace.TraceWarning("AlneRio: could not move the unreadable profile file aside: " + e.Message);
                return null;
            }
        }
        // All hundred names are taken, which is treated like a file that could not be moved.
        return null;
    }

    /// <summary>Removes a file, ignoring the races that make that meaningless to report.</summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("AlneRio: could not delete " + path + ": " + e.Message);
        }
    }

    private sealed class ProfileDocument
    {
        public int Version { get; init; }
        public List<SyncProfile> Profiles { get; init; } = [];
    }
}
