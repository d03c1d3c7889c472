using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Validation;

/// <summary>
/// Display text for the shared validation workloads.
/// </summary>
public static class ValidationWorkloadText
{
    /// <summary>
    /// The workload name shown to users.
    /// </summary>
    public static string DisplayName(this ValidationWorkload workload) =>
        workload switch
        {
            ValidationWorkload.OneLargeFile => Strings.Validation_WorkloadLarge,
            ValidationWorkload.SeveralMediumFiles => Strings.Validation_WorkloadMedium,
            ValidationWorkload.ManySmallFiles => Strings.Validation_WorkloadSmall,
            ValidationWorkload.DeepDirectoryTree => Strings.Validation_WorkloadDeep,
            ValidationWorkload.UnicodeFilenames => Strings.Validation_WorkloadUnicode,
            ValidationWorkload.ExtendedAttributes => Strings.Validation_WorkloadXattrs,
            ValidationWorkload.SymbolicLinks => Strings.Validation_WorkloadLinks,
            ValidationWorkload.SparseFile => Strings.Validation_WorkloadSparse,
            ValidationWorkload.Verification => Strings.Validation_WorkloadVerification,
            // Any other workload: the flush workload.
            _ => Strings.Validation_WorkloadFlush
        };

    /// <summary>
    /// What the workload exercises.
    /// </summary>
    public static string Detail(this ValidationWorkload workload) =>
        workload switch
        {
            ValidationWorkload.OneLargeFile => Strings.Validation_WorkloadLargeDetail,
            ValidationWorkload.SeveralMediumFiles => Strings.Validation_WorkloadMediumDetail,
            ValidationWorkload.ManySmallFiles => Strings.Validation_WorkloadSmallDetail,
            ValidationWorkload.DeepDirectoryTree => Strings.Validation_WorkloadDeepDetail,
            ValidationWorkload.UnicodeFilenames => Strings.Validation_WorkloadUnicodeDetail,
            ValidationWorkload.ExtendedAttributes => Strings.Validation_WorkloadXattrsDetail,
            ValidationWorkload.SymbolicLinks => Strings.Validation_WorkloadLinksDetail,
            ValidationWorkload.SparseFile => Strings.Validation_WorkloadSparseDetail,
            ValidationWorkload.Verification => Strings.Validation_WorkloadVerificationDetail,
            // Final default, mirroring DisplayName.
            _ => Strings.Validation_WorkloadFlushDetail
        };
}

/// <summary>
/// The settings of one validation run: where it reads and writes, which workloads
/// and durability modes it covers, and how much data it moves.
/// </summary>
public sealed class ValidationConfiguration
{
    /// <summary>
    /// The default amount of data per workload: 128 MiB.
    /// </summary>
    public const long DefaultDataSizeBytes = 128L * 1024 * 1024;

    /// <summary>
    /// The start of every scratch directory's name.
    /// </summary>
    public const string ScratchDirectoryPrefix = ".AlneRio-Validation-";

    /// <summary>
    /// Throws for a null or empty root or a non-positive size. Roots are not checked for existence
    /// here.
    /// </summary>
    public ValidationConfiguration(
        string sourceRoot,
        string destinationRoot,
        IReadOnlyList<ValidationWorkload>? workloads = null,
        IReadOnlyList<DurabilityMode>? durabilityModes = null,
        long dataSizeBytes = DefaultDataSizeBytes,
        bool verifyChecksums = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceRoot);
        ArgumentException.ThrowIfNullOrEmpty(destinationRoot);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dataSizeBytes);

        SourceRoot = sourceRoot;
        DestinationRoot = destinationRoot;
        // Only null means "every workload"; an empty list is kept and covers none.
        Workloads = workloads ?? Enum.GetValues<ValidationWorkload>();
        // The same rule applies as for workloads: null means every mode, empty means none.
        DurabilityModes = durabilityModes ?? Enum.GetValues<DurabilityMode>();
        DataSizeBytes = dataSizeBytes;
        VerifyChecksums = verifyChecksums;
        // A new name per instance keeps two runs on the same roots apart. The same name is used
        // under both roots.
        ScratchDirectoryName = NewScratchDirectoryName();
    }

    public string SourceRoot { get; }

    public string DestinationRoot { get; }

    public IReadOnlyList<ValidationWorkload> Workloads { get; }

    public IReadOnlyList<DurabilityMode> DurabilityModes { get; }

    public long DataSizeBytes { get; }

    public bool VerifyChecksums { get; }

    public string ScratchDirectoryName { get; }

    /// <summary>
    /// Example: root /mnt/a gives /mnt/a/.AlneRio-Validation-&lt;GUID&gt;.
    /// </summary>
    public string SourceScratchPath => Path.Join(SourceRoot, ScratchDirectoryName);

    public string DestinationScratchPath => Path.Join(DestinationRoot, ScratchDirectoryName);

    /// <summary>
    /// A fresh scratch directory name: the prefix followed by a new upper-case GUID.
    /// </summary>
    public static string NewScratchDirectoryName() =>
        ScratchDirectoryPrefix + Guid.NewGuid().ToString("D").ToUpperInvariant();
}
