using System.Text.Json;

namespace AlneRio.Core;

/// <summary>
/// On-disk updater state. A missing or unreadable record is treated as
/// "never checked".
/// </summary>
public sealed class UpdateRecord
{
    /// <summary>
    /// The same options are used for reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DateTimeOffset? LastCheck { get; set; }
    public string? AnnouncedVersion { get; set; }
    public string? CriticalAlertVersion { get; set; }
    public DateTimeOffset? CriticalAlertDate { get; set; }
    public string? AvailableManifest { get; set; }

    /// <summary>
    /// Loads the record, or an empty one when it is missing or unreadable.
    /// </summary>
    public static UpdateRecord Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new UpdateRecord();
            }

            // A file holding the JSON literal null deserializes to null, which also falls back to
            // an empty record.
            return JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(path), Json)
                ?? new UpdateRecord();
        }
        #pragma warning disable ERP022 // unreadable record ⇒ useless record
        catch (Exception)
        #pragma warning restore ERP022
        {
            return new UpdateRecord();
        }
    }

    /// <summary>
    /// Saves the record, writing a temporary file beside it and then moving it
    /// over the record.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits beside the record, so the move stays on one file system. A
            // failure while writing leaves the previous record in place, and a leftover .tmp is
            // overwritten on the next save.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            File.Move(temporary, path, overwrite: true);
        }
        #pragma warning disable ERP022 // losing one record only repeats a check
        catch (Exception)
        #pragma warning restore ERP022
        {
        }
    }
}
