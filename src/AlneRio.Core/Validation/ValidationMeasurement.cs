/*
 * Describes one validation run's measurement and captures the host and the source and destination
 * volumes it ran against, for a report. Current resolves both roots through the supplied file
 * system. Expected I/O, access, argument and not-supported failures become null, then placeholder
 * text or false, so capturing the environment does not abort a run. Volume identity prefers a UUID
 * over the mount source. SameVolume is true only when both volumes resolve and their keys match
 * ordinally.
 */
using AlneRio.Core.Domain;

namespace AlneRio.Core.Validation;

public sealed record ValidationMeasurement(
    ValidationWorkload Workload,
    DurabilityMode DurabilityMode,
    int FileCount,
    long TotalBytes,
    double Seconds,
    bool? ChecksumsMatched,
    LatencyDistribution FlushLatency,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Joins workload and durability mode with a hyphen, so measurements of the same pair share an
    /// Id.
    /// </summary>
    public string Id => $"{Workload}-{DurabilityMode}";
    /// <summary>
    /// Yields 0 rather than infinity or NaN when Seconds is zero or negative; 1,000,000 bytes over
    /// 2 seconds gives 500,000.
    /// </summary>
    public double BytesPerSecond => Seconds > 0 ? TotalBytes / Seconds : 0;
    /// <summary>
    /// Dividing the int count by a double keeps the fraction, so 3 files in 2 seconds gives 1.5.
    /// </summary>
    public double FilesPerSecond => Seconds > 0 ? FileCount / Seconds : 0;
}

public sealed record ValidationEnvironment(
    string SystemVersion,
    string ComputerModel,
    string Architecture,
    int ProcessorCount,
    long PhysicalMemoryBytes,
    string SourceFileSystem,
    string DestinationFileSystem,
    string? SourceVolumeName,
    string? DestinationVolumeName,
    string? SourceVolumeId,
    string? DestinationVolumeId,
    bool DestinationIsRemovable,
    bool SameVolume)
{
    public static ValidationEnvironment Current(string sourceRoot, string destinationRoot, FileSystem.IFileSystem fileSystem)
    {
        var source = TryVolume(sourceRoot, fileSystem);
        var destination = TryVolume(destinationRoot, fileSystem);
        return new ValidationEnvironment(
            SystemVersion: SystemDescription(),
            ComputerModel: ComputerModelName() ?? Resources.Strings.Validation_Unknown,
            Architecture: System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ProcessorCount: Environment.ProcessorCount,
            PhysicalMemoryBytes: GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            SourceFileSystem: source?.Identity.FileSystemName ?? Resources.Strings.Validation_Unknown,
            DestinationFileSystem: destination?.Identity.FileSystemName ?? Resources.Strings.Validation_Unknown,
            SourceVolumeName: source?.Identity.VolumeName,
            DestinationVolumeName: destination?.Identity.VolumeName,
            SourceVolumeId: VolumeId(source),
            DestinationVolumeId: VolumeId(destination),
            DestinationIsRemovable: destination?.Identity.IsRemovable ?? false,
            SameVolume: source is not null && destination is not null
                && string.Equals(source.VolumeKey, destination.VolumeKey, StringComparison.Ordinal));
    }

    internal static VolumeInfo? TryVolume(string root, FileSystem.IFileSystem fileSystem)
    {
        // The root is canonicalized before the volume lookup; exception types outside the filter
        // still propagate to the caller.
        try { return fileSystem.VolumeInfo(fileSystem.CanonicalPath(root)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to the mount source only when the UUID is null, and gives null when the volume
    /// itself is unknown.
    /// </summary>
    private static string? VolumeId(VolumeInfo? volume) =>
        volume?.Identity.VolumeUuid ?? volume?.Identity.MountSource;

    // Normalized so reports are anonymized at generation (no hostname/user path).
    private static string SystemDescription()
    {
        string? pretty = null;
        try
        {
            // On Linux this file exists and gives "Debian GNU/Linux 12 (bookworm)".
            if (File.Exists("/etc/os-release"))
            {
                foreach (var line in File.ReadAllLines("/etc/os-release"))
                {
                    if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    {
                        // A later PRETTY_NAME line overwrites an earlier one, and surrounding
                        // double quotes are stripped.
                        pretty = line["PRETTY_NAME=".Length..].Trim('"');
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        var kernel = Environment.OSVersion.Version.ToString();
        // Uses the pretty name plus the runtime OS description, else the description alone if
        // non-empty, else the OS version number.
        return pretty is { Length: > 0 }
            ? pretty + ", " + System.Runtime.InteropServices.RuntimeInformation.OSDescription
            : System.Runtime.InteropServices.RuntimeInformation.OSDescription is { Length: > 0 } os
              ? os : kernel;
    }

    // DMI vendor and product name strings are world-readable on Linux.
    private static string? ComputerModelName()
    {
        try
        {
            // Vendor comes before product; missing files and blank contents are skipped, so one
            // readable value is returned alone.
            var parts = new[] { "/sys/class/dmi/id/sys_vendor", "/sys/class/dmi/id/product_name" }
                .Where(File.Exists)
                .Select(path => File.ReadAllText(path).Trim())
                .Where(part => part.Length > 0)
                .ToArray();
            return parts.Length == 0 ? null : string.Join(' ', parts);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Null lets Current substitute the unknown-model text.
            return null;
        }
    }
}
