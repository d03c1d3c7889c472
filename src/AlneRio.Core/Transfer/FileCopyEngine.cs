using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Transfer;

/// Copies one file durably and atomically, verifies it when asked, and reports what the operating system allowed.
/// The copy is written into a temporary file and swapped in over the destination only after the data has reached it,
/// so an interruption never leaves a half-written file where the real one belongs.
public sealed class FileCopyEngine(
    IFileSystem fileSystem,
    VerificationMode verificationMode,
    MetadataPolicy metadataPolicy,
    DurabilityMode durabilityMode = DurabilityMode.Durable,
    IFileFlusher? flusher = null,
    Guid? runId = null,
    string? stagingDirectory = null
)
{
	private readonly IFileSystem _fileSystem = fileSystem;
	private readonly IFileFlusher _flusher = flusher ?? new PosixFileFlusher(null);
	private readonly Guid? _runId = runId;
	private readonly string? _stagingDirectory = stagingDirectory;

	public const string TemporaryMarker = PartialFileNaming.Marker;

	public DurabilityMode DurabilityMode { get; } = durabilityMode;
	public VerificationMode VerificationMode { get; } = verificationMode;
	public MetadataPolicy MetadataPolicy { get; } = metadataPolicy;

	/// Where the next copy will stage its temporary file. Nil when the engine stages into each destination's own folder.
	public string? StagingDirectory => _stagingDirectory;

	/// The temporary file written next to the destination for the duration of a copy: unique to this run and hidden from
	/// Analysis (the marker makes `PartialFileNaming.IsPartialName` true), so a destination that is also the
	/// source in a later run does not treat the half-written file as someone's work.
	public static string TemporaryPath(string destinationPath, Guid? runId = null)
	{
		return Path.Join(
			Path.GetDirectoryName(destinationPath),
			PartialFileNaming.MakeName(Path.GetFileName(destinationPath), runId)
		);
	}

	/// Where this run stages the copy of `destinationPath` until it replaces that destination: in the per-run staging folder when
	/// it has one, and otherwise next to the destination, hidden from Analysis by `PartialFileNaming`. The name is always
	/// the same one the marker-only `TemporaryPath` gives.
	public string StagingPath(string destinationPath)
	{
		if (_stagingDirectory is null)
		{
			return TemporaryPath(destinationPath, _runId);
		}
		return Path.Join(_stagingDirectory, PartialFileNaming.MakeName(Path.GetFileName(destinationPath), _runId));
	}

	public static bool IsTemporaryName(string name)
	{
		return PartialFileNaming.IsPartialName(name);
	}

	public FileResult CopyFile(
		RelativePath relativePath,
		string sourcePath,
		string destinationPath,
		FileSystemEntry plannedSource,
		FileComparator comparator,
		bool expectsExistingDestination,
		Action<long> progress,
		Func<bool> shouldCancel
	)
	{
		if (shouldCancel())
		{
			throw new SyncError.Cancelled().ToException();
		}

		// Re-attest to the source immediately before trusting its current bytes: a move between analysis and copy must not
		// leave a destination that is permanently unrelated to the planned model.
		FileSystemEntry current = ReadSource(relativePath, sourcePath);
		SyncError? difference = Difference(plannedSource, current, relativePath, comparator);
		if (difference is not null)
		{
			throw difference.ToException();
		}

		// Path.GetDirectoryName gives null for a root path, so the path itself is then checked as
		// the folder.
		string parent = Path.GetDirectoryName(destinationPath) ?? destinationPath;
		if (!_fileSystem.IsRealDirectory(parent))
		{
			throw new SyncError.CopyFailed(relativePath, FileSystemError.ENOTDIR, Strings.Copy_NotRealFolder).ToException();
		}
		// The staging path is chosen only after the parent proves to be a real folder, so no
		// temporary file is ever written through a link or into a missing folder.
		string temporary = StagingPath(destinationPath);

		// Cleanup swallows I/O and permission errors, so the failure that caused the cleanup is
		// the one reported.
		void CleanUpTemporary()
		{
			try
			{
				_fileSystem.RemoveItem(temporary);
			}
			catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { }
		}

		CopyOutcome outcome;
		try
		{
			// Unbuffered I/O is requested only in the write-through durability modes.
			outcome = _fileSystem.CopyFile(
				sourcePath,
				temporary,
				new CopyFileOptions { MetadataPolicy = MetadataPolicy, Unbuffered = durabilityMode.WritesThrough() },
				progress,
				shouldCancel
			);
		}
		catch (Exception error)
		{
			CleanUpTemporary();
			// The temporary file is removed before classifying, so a failed copy leaves nothing in
			// the staging location.
			throw ClassifyCopyFailure(error, relativePath, sourcePath, parent, plannedSource, current).ToException();
		}

		if (shouldCancel())
		{
			CleanUpTemporary();
			throw new SyncError.Cancelled().ToException();
		}

		// A short count means either the source changed underneath the copy or the copy stopped without saying why.
		if (outcome.BytesWritten != current.Size)
		{
			CleanUpTemporary();
			if (ChangedSince(current, relativePath, sourcePath, comparator) is { } changed)
			{
				throw changed.ToException();
			}
			throw new SyncError.CopyFailed(
				relativePath,
				0,
				string.Format(
					Strings.Copy_Incomplete,
					ByteFormatter.Format(outcome.BytesWritten),
					ByteFormatter.Format(current.Size)
				)
			).ToException();
		}

		// Metadata the copy could not keep fails the file when the policy demands it.
		var metadataProblems = outcome.MetadataProblems.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
		if (metadataPolicy.FailsOnMetadataLoss() && metadataProblems.Count > 0)
		{
			CleanUpTemporary();
			throw new SyncError.MetadataPreservationFailed(
				relativePath,
				string.Format(Strings.Copy_MetadataNotKept, DescribeMetadata(metadataProblems))
			).ToException();
		}

		bool verified = false;
		if (verificationMode == VerificationMode.VerifyCopiedFiles)
		{
			string sourceDigest, temporaryDigest;
			try
			{
				// Both digests honour cancellation, which surfaces as OperationCanceledException
				// and is reported as Cancelled below.
				sourceDigest = _fileSystem.Sha256(sourcePath, shouldCancel);
				temporaryDigest = _fileSystem.Sha256(temporary, shouldCancel);
			}
			catch (OperationCanceledException)
			{
				CleanUpTemporary();
				throw new SyncError.Cancelled().ToException();
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				CleanUpTemporary();
				throw new SyncError.CopyFailed(
					relativePath,
					FileSystemError.ErrnoOf(error),
					string.Format(Strings.Copy_VerificationUnreadable, SystemDetail(error))
				).ToException();
			}
			// The digests are compared case-insensitively, so the same hex value spelled in a
			// different case still matches.
			if (!string.Equals(sourceDigest, temporaryDigest, StringComparison.OrdinalIgnoreCase))
			{
				CleanUpTemporary();
				throw new SyncError.VerificationFailed(relativePath, sourceDigest, temporaryDigest).ToException();
			}
			verified = true;
		}

		if (shouldCancel())
		{
			CleanUpTemporary();
			throw new SyncError.Cancelled().ToException();
		}

		double flushSeconds = 0;
		bool allocationKnowledgeMissing = false;
		if (durabilityMode.RequestsFlush())
		{
			try
			{
				// The temporary file is flushed before the swap, so the destination name never
				// points at data that has not reached the disk.
				var fileFlush = _flusher.FlushFile(temporary, durabilityMode, current.Size);
				flushSeconds += fileFlush.Seconds;
				allocationKnowledgeMissing = fileFlush.Unsupported;
			}
			catch (DurabilityException)
			{
				CleanUpTemporary();
				throw;
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				CleanUpTemporary();
				throw new DurabilityError.FileFlushFailed(Path.GetFileName(temporary), FileSystemError.ErrnoOf(error))
					.ToException();
			}
		}

		// The last time the copy itself can stop: everything before this point leaves the destination untouched, and once the
		// swap is complete the only thing the user asked for has already happened.
		if (shouldCancel())
		{
			CleanUpTemporary();
			throw new SyncError.Cancelled().ToException();
		}

		try
		{
			// When no existing destination is expected, the replace is create-only, so an item
			// that appeared meanwhile is not overwritten.
			_fileSystem.AtomicallyReplace(destinationPath, temporary, !expectsExistingDestination, durabilityMode.WritesThrough());
		}
		catch (Exception replaceError)
		{
			CleanUpTemporary();
			// A create-only replacement lost a race: something appeared at the destination after Analysis promised it was
			// free, which is reported as a change since analysis rather than a failed replace.
			if (!expectsExistingDestination && FileSystemError.IsAlreadyExists(replaceError))
			{
				throw new SyncError.SourceChangedSinceAnalysis(
					relativePath,
					Strings.Copy_AppearedAfterPlan
				).ToException();
			}
			throw new SyncError.AtomicReplaceFailed(
				relativePath,
				FileSystemError.ErrnoOf(replaceError),
				SystemDetail(replaceError)
			).ToException();
		}

		DurabilityOutcome durabilityOutcome = DurabilityOutcome.FastNoFlush;
		DurabilityError? warning = null;
		// The parent folder is flushed after the swap so the new name itself is durable. The
		// replace has already happened, so a failure here becomes a warning with an uncertain
		// outcome, not a failed file.
		if (durabilityMode.RequestsFlush())
		{
			try
			{
				var directoryFlush = _flusher.FlushDirectory(parent, durabilityMode);
				flushSeconds += directoryFlush.Seconds;
				// Durably committed only when neither the file flush nor the folder flush reported
				// itself unsupported.
				durabilityOutcome = directoryFlush.Unsupported || allocationKnowledgeMissing
					? DurabilityOutcome.DurableFullFlushUnsupported
					: DurabilityOutcome.DurablyCommitted;
			}
			catch (DurabilityException error)
			{
				warning = error.Error;
				durabilityOutcome = DurabilityOutcome.UncertainDirectoryNotFlushed;
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				warning = new DurabilityError.ParentDirectoryFlushFailed(parent, FileSystemError.ErrnoOf(error));
				durabilityOutcome = DurabilityOutcome.UncertainDirectoryNotFlushed;
			}
		}

		return new FileResult(outcome.BytesWritten, metadataProblems, verified, outcome.UsedClone, durabilityOutcome, warning, flushSeconds);
	}

	/// Re-creates a symbolic link without resolving it, so the link itself reaches the target volume rather than a copy
	/// of what it points at. The link is created in the staging location and swapped in the way a copied file is, so a
	/// creation the system refuses never leaves a partial entry where the real one belongs.
	public void WriteSymlink(
		RelativePath relativePath,
		string target,
		bool isDirectoryLink,
		string destinationPath,
		bool expectsExistingDestination
	)
	{
		string parent = Path.GetDirectoryName(destinationPath) ?? destinationPath;
		if (!_fileSystem.IsRealDirectory(parent))
		{
			throw new SyncError.CopyFailed(relativePath, FileSystemError.ENOTDIR, Strings.Copy_NotRealFolder).ToException();
		}
		string temporary = StagingPath(destinationPath);
		try
		{
			_fileSystem.CreateSymlink(temporary, target, isDirectoryLink);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			if (FileSystemError.IsPrivilegeNotHeld(error))
			{
				throw new SyncError.SymlinkNotPermitted(relativePath).ToException();
			}
			throw new SyncError.CopyFailed(
				relativePath,
				FileSystemError.ErrnoOf(error),
				string.Format(Strings.Copy_LinkNotCreated, SystemDetail(error))
			).ToException();
		}
		try
		{
			// A symbolic link carries no data to flush, so the only durability step is a
			// write-through replace when the mode asks for it.
			_fileSystem.AtomicallyReplace(destinationPath, temporary, !expectsExistingDestination, DurabilityMode.WritesThrough());
		}
		catch (Exception error)
		{
			// Cleanup runs whatever the replace threw. Only cleanup's own I/O and permission
			// errors are swallowed.
			try
			{
				_fileSystem.RemoveItem(temporary);
			}
			catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { }
			if (!expectsExistingDestination && FileSystemError.IsAlreadyExists(error))
			{
				throw new SyncError.SourceChangedSinceAnalysis(
					relativePath,
					Strings.Copy_ItemAppearedAfterPlan
				).ToException();
			}
			throw new SyncError.AtomicReplaceFailed(
				relativePath,
				FileSystemError.ErrnoOf(error),
				SystemDetail(error)
			).ToException();
		}
	}

	public void CreateDirectory(RelativePath relativePath, string destinationPath)
	{
		try
		{
			_fileSystem.CreateDirectory(destinationPath);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			throw new SyncError.DirectoryCreationFailed(relativePath, SystemDetail(error)).ToException();
		}
	}

	/// <summary>
	/// Unknown tokens pass through unchanged, so a new kind of metadata is still named, only
	/// untranslated.
	/// </summary>
	public static string DescribeMetadata(IEnumerable<string> tokens)
	{
		return string.Join(
			", ",
			tokens.Select(
				(string token) =>
					token switch
					{
						"times" => Strings.Copy_MetadataTimes,
						"permissions" => Strings.Copy_MetadataPermissions,
						"owner" => Strings.Copy_MetadataOwner,
						"xattrs" => Strings.Copy_MetadataExtendedAttributes,
						_ => token,
					}
			)
		);
	}

	/// The message for the underlying failure, trimmed: the system's own message for a known error code, and the
	/// exception's message when the failure carries no usable code.
	internal static string SystemDetail(Exception error)
	{
		int code = FileSystemError.ErrnoOf(error);
		// Code 0 and ECANCELED carry no useful system text, so the exception's own message is used
		// for them.
		bool anonymous = code == 0 || code == FileSystemError.ECANCELED;
		return (anonymous ? error.Message : SyncError.SystemMessage(code)).Trim();
	}

	private FileSystemEntry ReadSource(RelativePath relativePath, string sourcePath)
	{
		FileSystemEntry? current;
		try
		{
			current = _fileSystem.Entry(sourcePath, relativePath);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			int code = FileSystemError.ErrnoOf(error);
			if (FileSystemError.IndicatesVolumeLoss(code))
			{
				throw new SyncError.VolumeDisappeared(EndpointRole.Source).ToException();
			}
			throw new SyncError.CopyFailed(relativePath, code, SystemDetail(error)).ToException();
		}
		if (current is null)
		{
			throw new SyncError.SourceChangedSinceAnalysis(relativePath, Strings.Copy_SourceGone).ToException();
		}
		// Only a regular file is copied here, so any other kind now at the source means it changed since analysis.
		if (current.Kind != EntryKind.RegularFile)
		{
			throw new SyncError.SourceChangedSinceAnalysis(
				relativePath,
				string.Format(Strings.Copy_SourceKindChanged, current.Kind.InlineName())
			).ToException();
		}
		return current;
	}

	private static SyncError? Difference(
		FileSystemEntry planned,
		FileSystemEntry current,
		RelativePath relativePath,
		FileComparator comparator
	)
	{
		if (comparator.SourceIsUnchangedSinceAnalysis(planned, current))
		{
			return null;
		}
		return new SyncError.SourceChangedSinceAnalysis(
			relativePath,
			planned.Size != current.Size
				? string.Format(
					Strings.Copy_SourceResized,
					ByteFormatter.Format(planned.Size),
					ByteFormatter.Format(current.Size)
				)
				: Strings.Copy_SourceModified
		);
	}

	/// <summary>
	/// This is the check after an incomplete copy. It returns null when the source cannot be read,
	/// so the caller falls back to the incomplete-copy error rather than guessing at a change.
	/// </summary>
	private SyncError? ChangedSince(
		FileSystemEntry reference,
		RelativePath relativePath,
		string sourcePath,
		FileComparator comparator
	)
	{
		try
		{
			FileSystemEntry? current = _fileSystem.Entry(sourcePath, relativePath);
			if (current is null)
			{
				return new SyncError.SourceChangedSinceAnalysis(relativePath, Strings.Copy_SourceGone);
			}
			if (current.Kind != EntryKind.RegularFile)
			{
				return new SyncError.SourceChangedSinceAnalysis(
					relativePath,
					string.Format(Strings.Copy_SourceKindChanged, current.Kind.InlineName())
				);
			}
			return Difference(reference, current, relativePath, comparator);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// Turns anything the copy threw into the domain error it really is: domain errors pass through, a run that was
	/// asked to stop is reported as a cancellation, a durability failure is wrapped, and anything else is read by its
	/// error code.
	private SyncError ClassifyCopyFailure(
		Exception error,
		RelativePath relativePath,
		string sourcePath,
		string destinationParent,
		FileSystemEntry plannedSource,
		FileSystemEntry currentSource
	)
	{
		// Errors already classified, cancellation and durability failures keep their meaning
		// instead of being reduced to an error code.
		switch (error)
		{
			case SyncException sync:
				return sync.Error;
			case OperationCanceledException:
				return new SyncError.Cancelled();
			case DurabilityException durability:
				return new SyncError.DurabilityFailed(relativePath, durability.Error);
			default:
				break;
		}
		int code = FileSystemError.ErrnoOf(error);

		// An online-only source fails in ways of its own, so it is classified separately; space is reported only when
		// the destination volume really is out of room for the planned size.
		if (plannedSource.IsDataless || currentSource.IsDataless)
		{
			return ClassifyOnlineOnlyFailure(code, error, relativePath, destinationParent, currentSource.Size);
		}
		if (FileSystemError.IndicatesDiskFull(code))
		{
			return new SyncError.InsufficientDestinationSpace(
				currentSource.Size,
				AvailableBytes(destinationParent)
			);
		}
		if (FileSystemError.IndicatesVolumeLoss(code))
		{
			// The source is blamed only when the destination folder is still there and the
			// source's folder is gone. In every other case the lost volume is taken to be the
			// destination.
			var role = _fileSystem.IsRealDirectory(destinationParent) &&
				!_fileSystem.Exists(Path.GetDirectoryName(sourcePath) ?? sourcePath)
				? EndpointRole.Source
				: EndpointRole.Destination;
			return new SyncError.VolumeDisappeared(role);
		}
		return new SyncError.CopyFailed(relativePath, code, SystemDetail(error));
	}

	private SyncError ClassifyOnlineOnlyFailure(
		int code,
		Exception error,
		RelativePath relativePath,
		string destinationParent,
		long size
	)
	{
		// A failure on this engine's own destination folder is a destination condition whatever the code says: a root
		// that is gone or replaced is a lost destination, and room that really is missing is space to free.
		if (!_fileSystem.IsRealDirectory(destinationParent))
		{
			return new SyncError.VolumeDisappeared(EndpointRole.Destination);
		}
		if (FileSystemError.IndicatesDiskFull(code))
		{
			long available = AvailableBytes(destinationParent);
			// A disk-full code counts as missing space only when the free bytes really fall short.
			// For example, 5 GB free for a 2 GB file stays a download failure.
			if (available < size)
			{
				return new SyncError.InsufficientDestinationSpace(size, available);
			}
		}
		return new SyncError.OnlineOnlyDownloadFailed(relativePath, code, SystemDetail(error));
	}

	private long AvailableBytes(string folder)
	{
		try
		{
			return _fileSystem.VolumeInfo(folder).AvailableBytes;
		}
		catch (Exception error)
			when (error is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// An unreadable volume reports 0 bytes available, which in ClassifyOnlineOnlyFailure
			// always counts as too little for a file of positive size.
			return 0;
		}
	}

	/// <summary>
	/// FlushSeconds is the sum of the file flush and the parent-folder flush. It stays 0 when no
	/// flush is requested.
	/// </summary>
	public sealed record FileResult(
		long BytesWritten,
		IReadOnlyList<string> MetadataProblems,
		bool Verified,
		bool UsedClone,
		DurabilityOutcome DurabilityOutcome = DurabilityOutcome.FastNoFlush,
		DurabilityError? DurabilityWarning = null,
		double FlushSeconds = 0
	);
}
