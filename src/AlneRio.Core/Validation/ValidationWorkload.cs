namespace AlneRio.Core.Validation;

/// <summary>One kind of data a validation run copies and measures.</summary>
public enum ValidationWorkload
{
    /// <summary>
    /// Values are implicit, so inserting a member renumbers every member after it.
    /// </summary>
    OneLargeFile,
    SeveralMediumFiles,
    ManySmallFiles,
    DeepDirectoryTree,
    UnicodeFilenames,
    ExtendedAttributes,
    SymbolicLinks,
    SparseFile,
    Verification,

    /// <summary>Many tiny files, so the flushes dominate.</summary>
    FlushLatency,
}
