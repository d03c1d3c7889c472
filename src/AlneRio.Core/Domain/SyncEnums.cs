namespace AlneRio.Core.Domain;

/// <summary>Which kind of sync a profile runs.</summary>
public enum SyncMode
{
    /// <summary>Copies new and changed files; never removes anything from the destination.</summary>
    Update,

    /// <summary>Makes the destination match the source; what the source no longer has is moved into the archive.</summary>
    Mirror,
}

/// <summary>The stage a sync run is in. The last three are terminal.</summary>
public enum SyncPhase
{
    /// <summary>
    /// Members keep the order a run passes through them; Completed, Cancelled and Failed end it.
    /// </summary>
    Idle,
    Validating,
    ScanningSource,
    ScanningDestination,
    Planning,
    AwaitingConfirmation,
    CreatingDirectories,
    Copying,
    Verifying,
    Archiving,
    Finishing,
    Completed,
    Cancelled,
    Failed,
}

/// <summary>Which side of a sync an endpoint is.</summary>
public enum EndpointRole
{
    /// <summary>
    /// The scanner and the display text treat anything other than Source as the destination.
    /// </summary>
    Source,
    Destination,
}

/// <summary>What kind of item a filesystem entry is.</summary>
public enum EntryKind
{
    /// <summary>
    /// Only this kind is descended by the scanner; packages are kept as single entries.
    /// </summary>
    Directory,
    RegularFile,
    SymbolicLink,
    Unsupported,

    /// <summary>A folder the platform presents as a single document.</summary>
    Package,
}

/// <summary>Why an entry is <see cref="EntryKind.Unsupported"/>.</summary>
public enum UnsupportedReason
{
    /// <summary>
    /// Mount points are reported as unsupported rather than as directories, so a scan never walks
    /// into another volume.
    /// </summary>
    MountPoint,
    Socket,
    Fifo,
    BlockDevice,
    CharacterDevice,
    UnknownType,
}

/// <summary>How hard a run works to get each copied file onto stable storage.</summary>
public enum DurabilityMode
{
    /// <summary>No flush.</summary>
    Fast,

    /// <summary>Each file and its folder are flushed before the file counts as copied.</summary>
    Durable,

    /// <summary>Writes go through the cache, and are flushed as in <see cref="Durable"/>.</summary>
    Maximum,
}

/// <summary>Where one committed file ended up, durability-wise.</summary>
public enum DurabilityOutcome
{
    FastNoFlush,
    DurablyCommitted,
    UncertainDirectoryNotFlushed,
    DurableFullFlushUnsupported,
}

/// <summary>Whether each copy is checked against its source before it replaces the destination.</summary>
public enum VerificationMode
{
    /// <summary>
    /// No hash comparison; a copy replaces the destination without its contents being checked.
    /// </summary>
    Off,

    /// <summary>SHA-256 of the copy and of the source compared before commit.</summary>
    VerifyCopiedFiles,
}

/// <summary>Which metadata a copy carries over.</summary>
public enum MetadataPolicy
{
    /// <summary>Times and permissions.</summary>
    Basic,

    /// <summary>Also owner and extended attributes.</summary>
    Extended,

    /// <summary>As <see cref="Extended"/>, and a file whose metadata cannot be kept fails.</summary>
    Strict,
}

/// <summary>Whether hidden (dot-named) source items are synced.</summary>
public enum HiddenFilePolicy
{
    Include,
    Exclude,
}

/// <summary>What happens to source files whose data lives only in the cloud.</summary>
public enum OnlineOnlyPolicy
{
    /// <summary>
    /// Unknown values are worded like WarnAndSkip in the display text.
    /// </summary>
    Download,

    /// <summary>Left out of the run, with a warning that says how many and how much.</summary>
    WarnAndSkip,
}

/// <summary>What a planned action does.</summary>
public enum SyncActionType
{
    CreateDirectory,
    CopyNewFile,
    ReplaceChangedFile,
    PreserveUnchangedFile,
    CreateSymlink,
    ReplaceSymlink,
    ArchiveDestinationItem,
    ExcludeItem,
    SkipUnsupportedItem,
    SkipOnlineOnlyFile,
    Warning,
    Error,
}
