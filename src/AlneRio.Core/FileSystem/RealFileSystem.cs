/*
 * Adapts the file-system interface to POSIX calls made through Posix. It lists folders as
 * FileSystemEntry records, makes changes on disk, copies file data and metadata, hashes files and
 * describes volumes. Listing opens the folder once and stats each child relative to that
 * descriptor without following links, and names the portable state cannot hold become Unsupported
 * placeholders. Every change runs through WithWritableParents. CopyFile creates an owner-only
 * file, fills it by clone, sparse copy, copy_file_range or read/write, then applies the source's
 * metadata. The only state shared between calls is a static per-mount cache of permission support.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

public sealed class RealFileSystem : IFileSystem {
	/// <summary>
	/// Mode 0777 (read, write and execute for owner, group and others) requested for new folders.
	/// </summary>
	private const int NewFolderMode = 0b111_111_111;
	/// <summary>
	/// Mode 0600 keeps a copy owner-only while it is filled; ApplyMetadata later sets the source's
	/// mode.
	/// </summary>
	private const int StagedFileMode = 0b110_000_000;
	/// <summary>
	/// 1 MiB buffer for user-space read/write copying and for hashing.
	/// </summary>
	private const int CopyBlock = 1048576;
	/// <summary>
	/// 8 MiB cap on each copy_file_range request.
	/// </summary>
	private const long KernelCopyBlock = 8388608L;

	/// <summary>
	/// Instances hold no fields, so one shared instance serves all callers; the permission cache is
	/// static.
	/// </summary>
	public static RealFileSystem Shared { get; } = new();

	// ———— enumeration ————

	public FileSystemEntry? Entry(string path, RelativePath relativePath) {
		// Links are not followed, so a symlink describes itself. A missing path or a non-directory
		// component gives null, and other errors throw.
		if(!Posix.TryStat(path, followLinks: false, out var stat, out var error))
			return IsNotFound(error) ? null : throw FileSystemError.Create(error, "statx", path);
		// markMountPoints is false, so a path asked for directly is never reported as a mount
		// point.
		return MakeEntry(in stat, relativePath, Path.GetFileName(PathRules.Normalize(path)), path, false);
	}

	public IReadOnlyList<FileSystemEntry> Children(string directoryPath, RelativePath relativePath) {
		// Children are stat'ed relative to this descriptor, so the listing stays tied to the
		// folder that was opened.
		var directory = Posix.Open(directoryPath, Posix.O_RDONLY | Posix.O_DIRECTORY, out int error);
		using(directory) {
			if(directory.IsInvalid)
				throw FileSystemError.Create(error, "open", directoryPath);
			if(!Posix.TryFStat(directory, out var directoryStat, out int statError))
				throw FileSystemError.Create(statError, "statx", directoryPath);
			// Returns decodable names plus a count of names it could not decode; null means
			// reading failed.
			var names = Posix.ReadDirectory(directory, out int invalidNames, out int readdirError);
			if(names == null)
				throw FileSystemError.Create(readdirError, "readdir", directoryPath);
			var entries = new List<FileSystemEntry>(names.Count + invalidNames);
			int directoryFd = Posix.Fd(directory);
			foreach(string name in names) {
				// cannot be represented in the portable folder state
				if(relativePath.Appending(name) is not { } childPath) {
					entries.Add(UnusableName(relativePath, name));
					continue;
				}
				if(!Posix.TryStat(directoryFd, name, followLinks: false, out var stat, out var childStatError)) {
					if(childStatError != Posix.ENOENT)
						throw FileSystemError.Create(childStatError, "statx", Path.Join(directoryPath, name));
					continue; // raced away
				}
				// Passing true lets Classify turn a mount-root directory into an Unsupported mount
				// point.
				var entry = MakeEntry(in stat, childPath, name, Path.Join(directoryPath, name), markMountPoints: true);
				// macOS mounts cover directories in place and do not change their parent device
				// number. All mounts inside the selected source are volume boundaries.
				if(!Posix.IsLinux && entry.Kind == EntryKind.Directory && stat.Device != directoryStat.Device)
					entry = entry with { Kind = EntryKind.Unsupported, UnsupportedReason = UnsupportedReason.MountPoint };
				entries.Add(entry);
			}
			// Undecodable names get numbered placeholders after all other entries. With two such
			// names, the last entries end in U+FFFD followed by 1 and by 2.
			for(int index = 0; index < invalidNames; index++)
				entries.Add(UnusableName(relativePath, $"\uFFFD{index + 1}"));
			return entries;
		}
	}

	/// <summary>
	/// Replaces NUL, slash, colon and backslash with U+FFFD, and prefixes "." or ".." so the name
	/// cannot mean the folder or its parent. If the name is still rejected, the folder's own path
	/// is used. The entry has zero size and a zero modification time.
	/// </summary>
	private static FileSystemEntry UnusableName(RelativePath folder, string name) {
		var sanitized = new string(name.Select(c => c is '\0' or '/' or ':' or '\\' ? '\uFFFD' : c).ToArray());
		if(sanitized is "." or "..")
			sanitized = "\uFFFD" + sanitized;
		return new() {
			RelativePath = folder.Appending(sanitized) ?? folder, Kind = EntryKind.Unsupported,
			UnsupportedReason = UnsupportedReason.UnknownType, ModificationTime = new(0),
			Attributes = FileAttributes.Normal
		};
	}

	/// <summary>
	/// Does not follow links, so a dangling symlink counts as existing; any stat error, including
	/// permission denied, reads as false.
	/// </summary>
	public bool Exists(string path) => Posix.TryStat(path, false, out _, out _);
	public bool IsDirectory(string path) => Posix.TryStat(path, true, out var stat, out _) && stat.IsDirectory;
	// IsDirectory follows symlinks (some callers want that); this does not.
	public bool IsRealDirectory(string path) => Posix.TryStat(path, false, out var stat, out _) && stat.IsDirectory;
	/// <summary>
	/// Folders also need execute permission to be entered. IsDirectory follows links, so a symlink
	/// to a folder is checked the same way.
	/// </summary>
	public bool IsReadable(string path) => Posix.CanAccess(path, IsDirectory(path) ? Posix.R_OK | Posix.X_OK : Posix.R_OK);
	public bool IsWritable(string path) => Posix.CanAccess(path, IsDirectory(path) ? Posix.W_OK | Posix.X_OK : Posix.W_OK);
	public string CanonicalPath(string path) => Posix.RealPath(path, out int error) ?? throw FileSystemError.Create(error, "realpath", path);
	/// <summary>
	/// Follows links. The (device, inode) pair identifies the item, and FinalPath falls back to the
	/// given path when realpath fails.
	/// </summary>
	public ItemIdentity? Identity(string path) {
		if(!Posix.TryStat(path, followLinks: true, out var stat, out _))
			return null;
		return new() { FinalPath = Posix.RealPath(path, out _) ?? path,
			Id = (stat.Device, stat.Inode) };
	}

	/// <summary>
	/// A null from ReadLink becomes an exception, so this yields a target or throws.
	/// </summary>
	public string? SymlinkTarget(string path) => Posix.ReadLink(path, out int error) ?? throw FileSystemError.Create(error, "readlink", path);
	/// <summary>
	/// Only S_IFDIR can become a mount point, and only when asked. Type bits not listed fall
	/// through to UnknownType.
	/// </summary>
	internal static (EntryKind Kind, UnsupportedReason? Reason) Classify(in Posix.Stat stat, bool markMountPoints) => stat.FileType switch {
		Posix.S_IFDIR when markMountPoints && stat.IsMountRoot => (EntryKind.Unsupported, UnsupportedReason.MountPoint),
		Posix.S_IFDIR => (EntryKind.Directory, null),
		Posix.S_IFREG => (EntryKind.RegularFile, null),
		Posix.S_IFLNK => (EntryKind.SymbolicLink, null),
		Posix.S_IFIFO => (EntryKind.Unsupported, UnsupportedReason.Fifo),
		Posix.S_IFSOCK => (EntryKind.Unsupported, UnsupportedReason.Socket),
		Posix.S_IFBLK => (EntryKind.Unsupported, UnsupportedReason.BlockDevice),
		Posix.S_IFCHR => (EntryKind.Unsupported, UnsupportedReason.CharacterDevice),
		_ => (EntryKind.Unsupported, UnsupportedReason.UnknownType)
	};

	internal static FileSystemEntry MakeEntry(in Posix.Stat stat, RelativePath relativePath, string name, string fullPath, bool markMountPoints) {
		var (kind, unsupported) = Classify(in stat, markMountPoints);
		var attributes = FileAttributes.None;
		string? symlinkTarget = null;
		if(stat.IsDirectory) attributes |= FileAttributes.Directory;
		// A symlink also gets Directory when its target resolves to a folder. A dangling link
		// keeps only ReparsePoint, and a failed readlink leaves the target null.
		if(kind == EntryKind.SymbolicLink) {
			attributes |= FileAttributes.ReparsePoint;
			symlinkTarget = Posix.ReadLink(fullPath, out int symlinkError);
			if(Posix.TryStat(fullPath, true, out var targetStat, out symlinkError) && targetStat.IsDirectory)
				attributes |= FileAttributes.Directory;
		}
		if(name.StartsWith('.')) attributes |= FileAttributes.Hidden;
		// ReadOnly means the owner-write bit (0200) is clear. It applies to regular files only.
		if(kind == EntryKind.RegularFile && (stat.Permissions & 0b0_010_000_000) == 0)
			attributes |= FileAttributes.ReadOnly;
		// st_blocks counts 512-byte units. A 10,000,000-byte file with 2,000 blocks has 1,024,000
		// bytes allocated, which is below 9,000,000, so it is marked sparse. A file with nothing
		// allocated is not marked.
		long allocated = stat.Blocks * 512L;
		if(kind == EntryKind.RegularFile && stat.Size > 0 && allocated > 0 && allocated < stat.Size * 0.9)
			attributes |= FileAttributes.SparseFile;
		// Normal is used only when no other flag was set.
		if(attributes == FileAttributes.None) attributes = FileAttributes.Normal;
		// Only regular files report a size. A non-positive birth time means no creation time, and
		// HardLinkCount is at least 1.
		return new() {
			RelativePath = relativePath, Kind = kind, Size = kind == EntryKind.RegularFile ? stat.Size : 0,
			AllocatedBytes = allocated,
			ModificationTime = FileTimestamp.FromUnix(stat.ModifySeconds, stat.ModifyNanoseconds),
			CreationTime = stat.BirthSeconds > 0 ? FileTimestamp.FromUnix(stat.BirthSeconds, stat.BirthNanoseconds) : null,
			AccessTime = FileTimestamp.FromUnix(stat.AccessSeconds, stat.AccessNanoseconds),
			Attributes = attributes, Permissions = stat.Permissions, OwnerId = stat.Uid, GroupId = stat.Gid,
			SymlinkTarget = symlinkTarget, UnsupportedReason = unsupported,
			DeviceId = stat.Device, FileId = stat.Inode, HardLinkCount = Math.Max(1u, stat.LinkCount)
		};
	}

	/// <summary>
	/// ENOTDIR counts as missing, because a file in the middle of the path means the path cannot
	/// exist.
	/// </summary>
	internal static bool IsNotFound(int error) => error is Posix.ENOENT or Posix.ENOTDIR;

	// ———— mutation ————
	// Every mutation is attempted first and the writable parents are only widened (and then
	// restored) when that write is genuinely denied.
	public void CreateDirectory(string path) {
		if(WithWritableParents(new[] { path }, out int error, (out int e) => Posix.MakeDirectory(path, NewFolderMode, out e)))
			return;
		// EEXIST is success only if a real folder (not a symlink to one) is already there;
		// anything else is reported as ENOTDIR.
		if(error == Posix.EEXIST) {
			if(IsRealDirectory(path)) return;
			throw FileSystemError.Create(Posix.ENOTDIR, "mkdir", path);
		}
		throw FileSystemError.Create(error, "mkdir", path);
	}

	public void CreateSymlink(string path, string target, bool isDirectory) {
		// The target is stored exactly as given and is not resolved.
		if(WithWritableParents(new[] { path }, out int error, (out int e) => Posix.MakeSymlink(target, path, out e)))
			return;
		throw FileSystemError.Create(error, "symlink", path);
	}

	public void RemoveItem(string path) {
		// An already missing item is success, and so is one that vanishes before the remove at the
		// next step.
		if(!Posix.TryStat(path, false, out var stat, out int error)) {
			if(IsNotFound(error)) return;
			throw FileSystemError.Create(error, "statx", path);
		}
		// Uses lstat, so a symlink to a folder is unlinked rather than passed to rmdir.
		string operation = stat.IsDirectory ? "rmdir" : "unlink";
		if(!WithWritableParents(new[] { path }, out error, (out int e) => stat.IsDirectory ? Posix.RemoveDirectory(path, out e) : Posix.Unlink(path, out e))
				&& !IsNotFound(error))
			throw FileSystemError.Create(error, operation, path);
	}

	// moves the staged file into place with a single rename; writeThrough then flushes the folder that holds it
	public void AtomicallyReplace(string finalPath, string stagedPath, bool requireAbsent, bool writeThrough = false) {
		// Both parents may be widened, because a rename changes the staged file's folder and the
		// final folder.
		if(WithWritableParents(new[] { stagedPath, finalPath }, out int error,
				(out int e) => requireAbsent ? RenameNoReplace(stagedPath, finalPath, out e)
					: Posix.Rename(stagedPath, finalPath, false, out e))) {
			// Flushing the folder persists the new name; a path with no folder part flushes ".".
			if(writeThrough) new PosixFileFlusher().FlushDirectory(Path.GetDirectoryName(finalPath) ?? ".", DurabilityMode.Maximum);
			return;
		}
		throw FileSystemError.Create(error, "rename", finalPath);
	}
	/// <summary>
	/// Never replaces an existing destination; see RenameNoReplace.
	/// </summary>
	public void MoveItem(string source, string destination) {
		if(WithWritableParents(new[] { source, destination }, out int error, (out int e) => RenameNoReplace(source, destination, out e)))
			return;
		throw FileSystemError.Create(error, "rename", source);
	}

	/// <summary>
	/// Tries an atomic no-replace rename first. Only when the filesystem rejects that flag does it
	/// fall back: link then unlink for non-folders, or an existence check followed by a plain
	/// rename.
	/// </summary>
	private static bool RenameNoReplace(string from, string to, out int error) {
		if(Posix.Rename(from, to, true, out error)) return true;
		// the filesystem cannot rename without replacing
		bool unsupported = error is Posix.EINVAL or Posix.EOPNOTSUPP or Posix.ENOSYS;
		if(!unsupported) return false;
		// link(2) fails with EEXIST when the target exists, so link-then-unlink never replaces.
		if(Posix.TryStat(from, false, out var stat, out error) && !stat.IsDirectory) {
			if(Posix.HardLink(from, to, out int linkError)) {
				// After link both names refer to one inode, so removing the source completes the
				// move.
				Posix.Unlink(from, out int _);
				error = 0;
				return true;
			}
			if(linkError == Posix.EEXIST) {
				error = linkError;
				return false;
			}
		}
		// If the destination exists, error becomes EEXIST and the expression evaluates to false;
		// otherwise a plain rename is attempted.
		return Posix.TryStat(to, false, out _, out error) ? (error = Posix.EEXIST) == 0 && false
			: Posix.Rename(from, to, false, out error);
	}

	/// <summary>
	/// A delegate is used because lambdas given to WithWritableParents must report errno through an
	/// out parameter.
	/// </summary>
	private delegate bool Change(out int error);

	/// <summary>
	/// Runs <paramref name="change"/>; when it fails with EACCES, the parents of the touched paths
	/// that the effective user owns but cannot write are given owner write and execute permission
	/// for exactly one retry, then their modes are restored verbatim. Returns false with the final
	/// error otherwise.
	/// </summary>
	private static bool WithWritableParents(IEnumerable<string> paths, out int error, Change change) {
		if(change(out error)) return true;
		if(error != Posix.EACCES) return false;
		var raised = new List<(string Path, int Mode)>();
		// Parents come from normalized paths and are deduplicated ordinally, so a rename within
		// one folder widens that folder once.
		foreach(string path in paths.Select(p => Path.GetDirectoryName(PathRules.Normalize(p))).OfType<string>().Distinct(StringComparer.Ordinal)) {
			// Skips parents that are not folders, belong to another user, or are already
			// owner-writable, since widening those could not help.
			if(!Posix.TryStat(path, false, out var stat, out int statError) || !stat.IsDirectory
				|| stat.Uid != Posix.EffectiveUserId || (stat.Permissions & 0b0_010_000_000) != 0)
				continue;
			// Adds owner write (0200) and owner execute (0100). A parent whose mode cannot be set
			// is left out.
			if(!Posix.SetMode(path, stat.Permissions | 0b0_010_000_000 | 0b0_001_000_000, out statError))
				continue;
			raised.Add((path, stat.Permissions));
		}
		// If nothing was widened, the first EACCES is returned unchanged.
		if(raised.Count == 0) return false;
		// The finally block restores the modes even if the retry throws.
		try { return change(out error); }
		finally {
			foreach((string path, int mode) in raised)
				Posix.SetMode(path, mode, out _);
		}
	}

	// ———— data ————

	public CopyOutcome CopyFile(string source, string destination, CopyFileOptions options,
			Action<long> progress, Func<bool> shouldCancel) {
		// Cancellation is checked before any I/O.
		if(shouldCancel()) throw new OperationCanceledException();
		if(!Posix.TryStat(source, false, out var sourceStat, out int error))
			throw FileSystemError.Create(error, "statx", source);
		// Symlinks and folders fail with ELOOP, and other special files fail with EOPNOTSUPP.
		if(!sourceStat.IsRegularFile)
			throw FileSystemError.Create(sourceStat.IsSymbolicLink || sourceStat.IsDirectory ? Posix.ELOOP : Posix.EOPNOTSUPP, "open", source);
		using var input = OpenContents(source);
		SafeFileHandle? created = null;
		// The handle escapes through the captured variable. A failed attempt disposes its handle,
		// and the result is judged by checking created afterwards.
		WithWritableParents(new[] { destination }, out int createError, (out int e) => {
			created = Posix.Create(destination, options.Unbuffered ? Posix.O_DSYNC : 0, StagedFileMode, out e);
			if(created.IsInvalid) { created.Dispose(); return false; }
			return true;
		});
		if(created == null || created.IsInvalid)
			throw FileSystemError.Create(createError, "open", destination);
		using var output = created;
		bool cloned = false;
		long copied;
		try {
			copied = CopyData(input, output, in sourceStat, source, destination, progress, shouldCancel, out cloned);
			// A sparse copy never writes trailing holes, so the file is extended here. For a 10 MB
			// source whose last 4 MB is a hole, 6 MB are written and ftruncate sets 10 MB.
			if(Posix.TryFStat(output, out var outputStat, out _) && outputStat.Size < copied && !Posix.Truncate(output, copied, out error))
				throw FileSystemError.Create(error, "ftruncate", destination);
		} catch {
			output.Dispose();
			Posix.Unlink(destination, out _);
			throw;
		}
		if(!Posix.TryFStat(output, out var destinationStat, out error)) {
			output.Dispose();
			Posix.Unlink(destination, out _);
			throw FileSystemError.Create(error, "statx", destination);
		}
		output.Dispose();
		// A clone reports no progress while copying, so its full size is reported once here.
		long finalSize = Math.Max(copied, destinationStat.Size);
		if(finalSize > copied || cloned) progress(finalSize);
		// Metadata comes from the stat taken before copying, not from the source's state
		// afterwards.
		var entry = MakeEntry(in sourceStat, RelativePath.Root, Path.GetFileName(source), source, false);
		var unsupported = ApplyMetadata(entry, destination, options.MetadataPolicy, source);
		return new(finalSize, unsupported, cloned);
	}

	private static long CopyData(SafeFileHandle input, SafeFileHandle output, in Posix.Stat sourceStat,
		string source, string destination, Action<long> progress, Func<bool> shouldCancel, out bool cloned) {
		cloned = false;
		long size = sourceStat.Size;
		// An empty source needs no data; the destination was already created empty.
		if(size == 0) return 0;
		// A clone shares the source's blocks, so the whole size counts as copied at once.
		if(Posix.Clone(output, input, out int error)) {
			cloned = true;
			return size;
		}
		// Uses the same under-90%-allocated test as MakeEntry to choose a hole-preserving copy.
		if(sourceStat.Blocks * 512L < size * 0.9)
			return CopySparse(input, output, size, source, destination, progress, shouldCancel);
		// Linux can move blocks in-kernel, avoiding the user-space buffer.
		long offset = 0; bool kernelCopy = true;
		while(offset < size) {
			if(shouldCancel()) throw new OperationCanceledException();
			if(kernelCopy) {
				long copiedBytes = Posix.CopyRange(input, offset, output, offset,
					Math.Min(KernelCopyBlock, size - offset), out int kernelError);
				if(copiedBytes > 0) {
					offset += copiedBytes;
					progress(offset);
				} else if(copiedBytes == 0) kernelCopy = false; // early EOF, or a filesystem that only claims support: read/write decides
				else if((kernelError is Posix.EXDEV or Posix.ENOSYS or Posix.EOPNOTSUPP or Posix.EINVAL or Posix.EBADF)) {
					kernelCopy = false;
					continue;
				} else throw FileSystemError.Create(kernelError, "copy_file_range", source);
			} else {
				long copiedBytes = CopyBlockAt(input, output, offset, Math.Min(CopyBlock, size - offset),
					source, destination);
				// A source shorter than its stat size ends the loop early, and the returned offset
				// is below size.
				if(copiedBytes == 0) break;
				offset += copiedBytes; progress(offset);
			}
		}
		return offset;
	}

	private static long CopySparse(SafeFileHandle input, SafeFileHandle output, long size, string source,
		string destination, Action<long> progress, Func<bool> shouldCancel) {
		long offset = 0;
		while(offset < size) {
			if(shouldCancel()) throw new OperationCanceledException();
			// SEEK_DATA finds the next data at or after offset. ENXIO means only holes remain, and
			// ftruncate later supplies them.
			long data = Posix.Seek(input, offset, Posix.SEEK_DATA, out int error);
			if(data < 0) {
				if(error == Posix.ENXIO) return size;
				// Without hole support, everything from offset onward is treated as data.
				if(error is Posix.EINVAL or Posix.EOPNOTSUPP) data = offset;
				else throw FileSystemError.Create(error, "lseek", source);
			}
			long hole = Posix.Seek(input, data, Posix.SEEK_HOLE, out int holeError);
			if(hole < 0) {
				if(holeError is not (Posix.ENXIO or Posix.EINVAL or Posix.EOPNOTSUPP))
					throw FileSystemError.Create(holeError, "lseek", source);
				hole = size;
			}
			// The hole end is capped at the stat size, so growth after the stat is not copied.
			hole = Math.Min(hole, size);
			// Progress jumps over the skipped hole.
			if(data > offset) progress(data);
			offset = data;
			while(offset < hole) {
				if(shouldCancel()) throw new OperationCanceledException();
				long copiedBytes = CopyBlockAt(input, output, offset, Math.Min(CopyBlock, hole - offset),
					source, destination);
				// The source shrank; returning the short offset stops the copy.
				if(copiedBytes == 0) return offset;
				offset += copiedBytes; progress(offset);
			}
		}
		return size;
	}

	private static long CopyBlockAt(SafeFileHandle input, SafeFileHandle output, long offset,
		long length, string source, string destination) {
		// length never exceeds CopyBlock, so the int casts fit. The rented array may be longer, so
		// only a span of length bytes is used.
		byte[] rented = ArrayPool<byte>.Shared.Rent((int)length);
		try {
			// One positional read. A short read returns fewer bytes, and 0 means end of file.
			long read = Posix.Read(input, rented.AsSpan(0, (int)length), offset, out int readError);
			if(read < 0) throw FileSystemError.Create(readError, "read", source);
			long chunkOffset = 0;
			while(chunkOffset < read) {
				long written = Posix.Write(output, rented.AsSpan((int)chunkOffset, (int)(read - chunkOffset)),
						offset + chunkOffset, out int writeError);
				// A write that makes no progress is reported as EIO to avoid looping forever.
				if(written <= 0) throw FileSystemError.Create(written < 0 ? writeError : Posix.EIO, "write", destination);
				chunkOffset += written;
			}
			return read;
		} finally { ArrayPool<byte>.Shared.Return(rented); }
	}

	// ———— metadata and utilities ————

	public IReadOnlyList<string> ApplyMetadata(FileSystemEntry entry, string path, MetadataPolicy policy)
		=> ApplyMetadata(entry, path, policy, null);

	/// <summary>
	/// Owner is set before mode, because chown can clear set-user-ID and set-group-ID bits. Times
	/// are set last. Returns the names of aspects that failed; an empty list means every step
	/// succeeded.
	/// </summary>
	public IReadOnlyList<string> ApplyMetadata(FileSystemEntry entry, string path, MetadataPolicy policy,
			string? sourcePath) {
		var unsupported = new List<string>();
		bool symlink = entry.Kind == EntryKind.SymbolicLink;
		bool keepsPermissions = KeepsUnixPermissions(path);
		// Ownership changes only with extended metadata, on volumes that keep Unix permissions,
		// and only when owner or group differ.
		if(SyncModeText.IncludesExtendedMetadata(policy) && keepsPermissions
				&& Posix.TryStat(path, false, out var current, out int error)
				&& (current.Uid != entry.OwnerId || current.Gid != entry.GroupId)
				&& !Posix.SetOwner(path, entry.OwnerId, entry.GroupId, out error)) unsupported.Add("owner");
		// Mode is applied under every policy but never to symlinks.
		if(!symlink && keepsPermissions && !Posix.SetMode(path, entry.Permissions, out error)) unsupported.Add("permissions");
		if(SyncModeText.IncludesExtendedMetadata(policy) && !symlink && sourcePath != null
				&& !CopyExtendedAttributes(sourcePath, path)) unsupported.Add("xattrs");
		// A missing access time falls back to the modification time.
		var (accessSeconds, accessNanos) = (entry.AccessTime ?? entry.ModificationTime).ToUnix();
		var (modifySeconds, modifyNanos) = entry.ModificationTime.ToUnix();
		if(!Posix.SetTimes(path, accessSeconds, accessNanos, modifySeconds, modifyNanos, false, out error))
			unsupported.Add("times");
		return unsupported;
	}

	private static bool CopyExtendedAttributes(string source, string destination) {
		var names = Posix.ListAttributes(source, out int attributeError);
		// A source without extended-attribute support counts as success; other listing errors
		// count as failure.
		if(names == null) return attributeError is Posix.ENOSYS or Posix.EOPNOTSUPP;
		bool omitted = false;
		foreach(string name in names) {
			// Only user attributes and POSIX ACLs are copied. An unreadable value is skipped, and
			// only a failed write returns false.
			if(name.StartsWith("user.", StringComparison.Ordinal) || name.StartsWith("system.posix_acl_", StringComparison.Ordinal)) {
				byte[]? value = Posix.GetAttribute(source, name, out int readError);
				if(value != null && !Posix.SetAttribute(destination, name, value, out readError)) omitted = true;
			}
		}
		return !omitted;
	}

	// Whether the volume holding the path keeps Unix owners and permissions; cached per mount for five seconds.
	internal static bool KeepsUnixPermissions(string path) {
		// If the path cannot be stat'ed, permissions are assumed to be kept.
		if(!Posix.TryStat(path, false, out var stat, out int statError)) return true;
		var mountKey = (stat.Device, stat.MountId);
		long now = Environment.TickCount64;
		// TickCount64 counts milliseconds, so entries older than 5,000 are looked up again.
		// Concurrent callers may both look up, and the last write wins.
		if(s_keepsPermissions.TryGetValue(mountKey, out var cached) && now - cached.CheckedTick < 5_000)
			return cached.Keeps;
		var mount = Mounts.ForDevice(stat.Device, stat.MountId, null);
		// A mount that cannot be found is assumed to keep permissions.
		bool keeps = mount == null || mount.KeepsUnixPermissions;
		s_keepsPermissions[mountKey] = (keeps, now);
		return keeps;
	}
	private static readonly ConcurrentDictionary<(ulong, ulong), (bool Keeps, long CheckedTick)> s_keepsPermissions = new();

	public string Sha256(string path, Func<bool> shouldCancel) {
		// Reads positionally in 1 MiB blocks until a read returns 0, checking for cancellation
		// before each block.
		using var input = OpenContents(path);
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		byte[] buffer = ArrayPool<byte>.Shared.Rent(CopyBlock);
		try {
			long offset = 0;
			while(true) {
				if(shouldCancel()) throw new OperationCanceledException();
				long read = Posix.Read(input, buffer.AsSpan(0, CopyBlock), offset, out int error);
				if(read < 0) throw FileSystemError.Create(error, "read", path);
				if(read == 0) break;
				hash.AppendData(buffer, 0, (int)read);
				offset += read;
			}
		} finally { ArrayPool<byte>.Shared.Return(buffer); }
		// The hash is returned as lowercase hexadecimal.
		return Convert.ToHexStringLower(hash.GetHashAndReset());
	}

	private static SafeFileHandle OpenContents(string path) {
		// O_NOFOLLOW makes opening a final-component symlink fail. O_NONBLOCK keeps a FIFO from
		// blocking the open, so fstat can then reject it.
		var handle = Posix.Open(path, Posix.O_RDONLY | Posix.O_NOFOLLOW | Posix.O_NONBLOCK, out int openError);
		if(handle.IsInvalid) { handle.Dispose(); throw FileSystemError.Create(openError, "open", path); }
		if(!Posix.TryFStat(handle, out var stat, out int statError) || !stat.IsRegularFile) {
			handle.Dispose();
			// Uses the fstat error if there is one, otherwise EISDIR for folders and ELOOP for
			// anything else that is not a regular file.
			throw FileSystemError.Create(statError != 0 ? statError : stat.IsDirectory ? Posix.EISDIR : Posix.ELOOP,
				"open", path);
		}
		return handle;
	}

	public VolumeInfo VolumeInfo(string path) {
		if(!Posix.TryStat(path, true, out var stat, out int statError))
			throw FileSystemError.Create(statError, "statx", path);
		// The mount is looked up by device and mount id. If that fails, the mount containing the
		// path is used, and then "/".
		var mount = Mounts.ForDevice(stat.Device, stat.MountId, path);
		string mountPoint = mount?.MountPoint ?? Mounts.Containing(path)?.MountPoint ?? "/";
		long freeBytes; long totalBytes;
		try {
			var drive = new DriveInfo(path);
			freeBytes = drive.AvailableFreeSpace;
			totalBytes = drive.TotalSize;
		} catch(Exception error) when(error is IOException or UnauthorizedAccessException or ArgumentException) {
			int code = FileSystemError.ErrnoOf(error);
			// DriveInfo errors become their errno, or EIO when none can be found.
			throw FileSystemError.Create(code != 0 ? code : Posix.EIO, "statvfs", path);
		}
		string? uuid = null; string? name = null; bool removable = false;
		// UUID, label and removability are only looked up for block-device mounts.
		if(mount is {IsBlockDevice: true}) {
			uuid = Mounts.UuidOf(mount.Source); name = Mounts.LabelOf(mount.Source);
			removable = Mounts.IsRemovableDevice(mount.Source);
		}
		// Off Linux, a missing UUID is replaced by one built from the device numbers.
		if(!Posix.IsLinux && uuid == null)
			uuid = $"macos-device-{stat.DeviceMajor}-{stat.DeviceMinor}";
		// Paths under the usual removable-media mount folders count as removable.
		if(mountPoint.StartsWith("/run/media/", StringComparison.Ordinal) || mountPoint.StartsWith("/media/", StringComparison.Ordinal))
			removable = true;
		bool network = mount?.IsNetwork ?? false;
		var identity = new VolumeIdentity {
			VolumeUuid = uuid,
			MountSource = mount is {IsBlockDevice:false} && (network || mount.FileSystemType.StartsWith("fuse", StringComparison.Ordinal))
				? mount.Source : null,
			VolumeName = name,
			MountPointPath = mountPoint,
			FileSystemName = mount?.FileSystemType,
			TotalCapacity = totalBytes > 0 ? totalBytes : null,
			IsCaseSensitive = mount?.IsCaseSensitive ?? true,
			IsRemovable = removable,
			IsNetwork = network,
			SupportsCloning = mount?.SupportsCloning ?? false,
			SupportsHighPrecisionTimestamps = mount?.KeepsPreciseTimes ?? !Posix.IsLinux,
			CloudSyncRootId = CloudFolder(path)?.SyncRootId
		};
		return new(identity, freeBytes, $"{stat.DeviceMajor}:{stat.DeviceMinor}");
	}

	public CloudFolderInfo CloudFolder(string path) {
		// Resolves symlinks first, falling back to the given path.
		string resolved = Posix.RealPath(path, out _) ?? path;
		return CloudFolderDetection.Detect(resolved);
	}

	/// <summary>
	/// Canonicalizes first, so a symlinked folder reports its target's volume; throws if realpath
	/// fails.
	/// </summary>
	public VolumeIdentity VolumeIdentityOf(string folder) => VolumeInfo(CanonicalPath(folder)).Identity;

	/// <summary>Mounted block-device volumes, deduplicated by volume UUID.</summary>
	public static IReadOnlyList<MountedVolume> MountedVolumes() {
		// UUIDs are grouped ignoring case; mounts with no UUID are skipped.
		var byUuid = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		// only block-device mounts are real volumes
		foreach(var mount in Mounts.All().Where(mount => mount.IsBlockDevice)) {
			if(Mounts.UuidOf(mount.Source) is not { } uuid) continue;
			// The list is created before the root check, so a volume seen only through subfolder
			// bind mounts still appears, with no paths.
			if(!byUuid.TryGetValue(uuid, out var paths)) byUuid[uuid] = paths = new();
			// bind mounts of a subdirectory are extra mount lines; only mounts of the volume root are recorded, once each.
			if(mount.Root == "/" && !paths.Contains(mount.MountPoint)) paths.Add(mount.MountPoint);
		}
		var volumes = new List<MountedVolume>();
		volumes.AddRange(byUuid.Select(pair => new MountedVolume(pair.Key, pair.Value)));
		return volumes;
	}

}
