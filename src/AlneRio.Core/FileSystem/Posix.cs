/*
 * Wraps the C library's file-system calls (stat, open, positional read and write, rename, links,
 * directory listing, extended attributes, timestamps, modes) in managed methods that report
 * failure through an out errno instead of exceptions. Linux and Darwin differ in flag values,
 * struct layouts and available calls, so the class picks a branch or constant at runtime from
 * IsLinux. Raw structs are decoded by fixed byte offsets into the platform-neutral Stat record.
 * Every failing call reads errno at once through LastError, which maps Darwin numbers onto Linux
 * numbering, so callers compare against one set of E* values on both platforms.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace AlneRio.Core.FileSystem;

internal static unsafe partial class Posix
{
    private const string Libc = "libc";

    /// <summary>
    /// Computed once at type initialization. Each platform-dependent field below takes its Linux
    /// value when this is true and the Darwin value otherwise.
    /// </summary>
    public static readonly bool IsLinux = OperatingSystem.IsLinux();

    /// <summary>
    /// These differ per platform, so they are readonly statics rather than consts and cannot be
    /// used in constant expressions or switch case labels.
    /// </summary>
    public static readonly int O_CREAT = IsLinux ? 0x40 : 0x200;
    public static readonly int O_EXCL = IsLinux ? 0x80 : 0x800;
    // Linux on ARM numbers these two flags differently from x86.
    private static readonly bool IsArm = RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm;
    public static readonly int O_NOFOLLOW = IsLinux ? (IsArm ? 0x8000 : 0x20000) : 0x100;
    public static readonly int O_DIRECTORY = IsLinux ? (IsArm ? 0x4000 : 0x10000) : 0x100000;
    public static readonly int O_CLOEXEC = IsLinux ? 0x80000 : 0x1000000;
    public static readonly int O_DSYNC = IsLinux ? 0x1000 : 0x400000;
    public static readonly int O_NONBLOCK = IsLinux ? 0x800 : 0x4;

    /// <summary>
    /// Aliased from FileSystemError so callers can compare results from any method here directly.
    /// Those results are already in Linux numbering, because LastError passes every errno through
    /// Normalize.
    /// </summary>
    public const int EIO = FileSystemError.EIO, ENOENT = FileSystemError.ENOENT, ENXIO = FileSystemError.ENXIO,
        EBADF = FileSystemError.EBADF, EACCES = FileSystemError.EACCES, EEXIST = FileSystemError.EEXIST,
        EXDEV = FileSystemError.EXDEV, ENOTDIR = FileSystemError.ENOTDIR, EISDIR = FileSystemError.EISDIR,
        EINVAL = FileSystemError.EINVAL, ENOSYS = FileSystemError.ENOSYS, ELOOP = FileSystemError.ELOOP,
        EOPNOTSUPP = FileSystemError.EOPNOTSUPP;

    /// <summary>
    /// The access-mode values are the same on both platforms, so they stay compile-time constants;
    /// callers combine one of them with the flag fields above.
    /// </summary>
    public const int O_RDONLY = 0;
    public const int O_WRONLY = 1;
    public const int O_RDWR = 2;

    /// <summary>
    /// Passing this as the directory descriptor makes the *at calls resolve relative paths against
    /// the current working directory.
    /// </summary>
    public static readonly int AT_FDCWD = IsLinux ? -100 : -2;
    public static readonly int AT_SYMLINK_NOFOLLOW = IsLinux ? 0x100 : 0x20;
    /// <summary>
    /// Used only on the Linux branch of TryFStat, so a single constant suffices.
    /// </summary>
    private const int AT_EMPTY_PATH = 0x1000;

    /// <summary>
    /// The two whence values are swapped between the platforms; pass them to Seek to find the next
    /// data region or hole at or after an offset.
    /// </summary>
    public static readonly int SEEK_DATA = IsLinux ? 3 : 4;
    public static readonly int SEEK_HOLE = IsLinux ? 4 : 3;

    /// <summary>
    /// Written into a timespec's nanosecond slot, it tells utimensat to leave that timestamp
    /// unchanged; SetTimes uses it for the access time.
    /// </summary>
    public static readonly long UTIME_OMIT = IsLinux ? 0x3ffffffe : -2;

    /// <summary>
    /// Fields requested from statx; the kernel reports in stx_mask which ones it actually filled,
    /// and FromStatx checks that mask for birth time and mount id.
    /// </summary>
    private const uint STATX_BASIC_STATS = 0x000007ff;
    private const uint STATX_BTIME = 0x00000800;
    private const uint STATX_MNT_ID = 0x00001000;
    /// <summary>
    /// Checked against both stx_attributes_mask and stx_attributes, so a kernel or filesystem that
    /// cannot report the bit yields false instead of a guess.
    /// </summary>
    private const ulong STATX_ATTR_MOUNT_ROOT = 0x00002000;

    /// <summary>
    /// The file-type bits of st_mode have the same values on both platforms.
    /// </summary>
    public const int S_IFMT = 0xf000;
    public const int S_IFIFO = 0x1000;
    public const int S_IFCHR = 0x2000;
    public const int S_IFDIR = 0x4000;
    public const int S_IFBLK = 0x6000;
    public const int S_IFREG = 0x8000;
    public const int S_IFLNK = 0xa000;
    public const int S_IFSOCK = 0xc000;

    public const int R_OK = 4;
    public const int W_OK = 2;
    public const int X_OK = 1;

    private const ulong FICLONE = 0x40049409; // _IOW(0x94, 9, int)

    /// <summary>
    /// Platform-neutral result of TryStat and TryFStat. BirthSeconds and BirthNanoseconds are 0
    /// when the filesystem gives no creation time, and MountId is 0 when unavailable; on Darwin
    /// IsMountRoot is always false and MountId is 0.
    /// </summary>
    public readonly record struct Stat(
        int Mode,
        uint Uid,
        uint Gid,
        long Size,
        long Blocks,
        uint LinkCount,
        ulong Device,
        uint DeviceMajor,
        uint DeviceMinor,
        ulong Inode,
        long AccessSeconds,
        long AccessNanoseconds,
        long ModifySeconds,
        long ModifyNanoseconds,
        long BirthSeconds,
        long BirthNanoseconds,
        bool IsMountRoot,
        ulong MountId = 0)
    {
        /// <summary>
        /// Example: mode 0x81a4 gives FileType 0x8000 (regular file) and Permissions 0x1a4, octal
        /// 0644. The 0xfff mask also keeps the setuid, setgid and sticky bits.
        /// </summary>
        public int FileType => Mode & S_IFMT;
        public bool IsDirectory => FileType == S_IFDIR;
        public bool IsRegularFile => FileType == S_IFREG;
        public bool IsSymbolicLink => FileType == S_IFLNK;
        public int Permissions => Mode & 0xfff;
    }

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int fstat(int fd, byte* buffer);

    /// <summary>
    /// The directory descriptor anchors relative paths (absolute paths ignore it). Linux uses statx
    /// into a 256-byte buffer matching struct statx; Darwin uses fstatat into 144 bytes. With
    /// followLinks false, a symlink is described itself rather than its target.
    /// </summary>
    public static bool TryStat(int directory, string path, bool followLinks, out Stat stat, out int error)
    {
        int flags = followLinks ? 0 : AT_SYMLINK_NOFOLLOW;
        if (IsLinux)
        {
            byte* buffer = stackalloc byte[256];
            if (statx(directory, path, flags, STATX_BASIC_STATS | STATX_BTIME | STATX_MNT_ID, buffer) != 0)
            {
                // errno must be read straight after the failing call, before any other P/Invoke
                // with SetLastError overwrites it.
                error = LastError();
                stat = default;
                return false;
            }
            stat = FromStatx(buffer);
        }
        else
        {
            // struct stat on Darwin (64-bit inodes, no __mode32 variant).
            byte* buffer = stackalloc byte[144];
            if (fstatat(directory, path, buffer, flags) != 0)
            {
                error = LastError();
                stat = default;
                return false;
            }
            stat = FromDarwinStat(buffer);
        }
        error = 0;
        return true;
    }

    public static bool TryStat(string path, bool followLinks, out Stat stat, out int error)
        => TryStat(AT_FDCWD, path, followLinks, out stat, out error);

    /// <summary>
    /// On Linux, statx with an empty path and AT_EMPTY_PATH describes the descriptor itself, so
    /// both branches report on the open file regardless of what its path now names.
    /// </summary>
    public static bool TryFStat(SafeFileHandle handle, out Stat stat, out int error)
    {
        int fd = (int)handle.DangerousGetHandle();
        if (IsLinux)
        {
            byte* buffer = stackalloc byte[256];
            if (statx(fd, "", AT_EMPTY_PATH, STATX_BASIC_STATS | STATX_BTIME | STATX_MNT_ID, buffer) != 0)
            {
                error = LastError();
                stat = default;
                return false;
            }
            stat = FromStatx(buffer);
        }
        else
        {
            byte* buffer = stackalloc byte[144];
            if (fstat(fd, buffer) != 0)
            {
                error = LastError();
                stat = default;
                return false;
            }
            stat = FromDarwinStat(buffer);
        }
        error = 0;
        return true;
    }

    /// <summary>
    /// Offsets follow the kernel's struct statx. The timestamp nanosecond fields are 32-bit and are
    /// widened into the record's longs. Device packs major above minor: major 8, minor 1 gives
    /// 0x0000000800000001.
    /// </summary>
    private static Stat FromStatx(byte* b)
    {
        uint mask = *(uint*)(b + 0);
        ulong attributes = *(ulong*)(b + 8);
        ulong supported = *(ulong*)(b + 0x38);
        int mode = *(ushort*)(b + 0x1c);
        // Filesystems without a creation time leave STATX_BTIME clear in the returned mask, and
        // the birth fields then come back as 0.
        bool hasBirth = (mask & STATX_BTIME) != 0;
        return new Stat(
            Mode: mode,
            Uid: *(uint*)(b + 0x14),
            Gid: *(uint*)(b + 0x18),
            Device: ((ulong)*(uint*)(b + 0x88) << 32) | *(uint*)(b + 0x8c),
            DeviceMajor: *(uint*)(b + 0x88),
            DeviceMinor: *(uint*)(b + 0x8c),
            Inode: *(ulong*)(b + 0x20),
            LinkCount: *(uint*)(b + 0x10),
            Size: *(long*)(b + 0x28),
            Blocks: *(long*)(b + 0x30),
            AccessSeconds: *(long*)(b + 0x40),
            AccessNanoseconds: *(uint*)(b + 0x48),
            ModifySeconds: *(long*)(b + 0x70),
            ModifyNanoseconds: *(uint*)(b + 0x78),
            BirthSeconds: hasBirth ? *(long*)(b + 0x50) : 0,
            BirthNanoseconds: hasBirth ? *(uint*)(b + 0x58) : 0,
            IsMountRoot: (supported & STATX_ATTR_MOUNT_ROOT) != 0 && (attributes & STATX_ATTR_MOUNT_ROOT) != 0,
            MountId: (mask & STATX_MNT_ID) != 0 ? *(ulong*)(b + 0x90) : 0);
    }

    /// <summary>
    /// Offsets follow Darwin's 64-bit-inode struct stat. dev_t is 32 bits with the major number in
    /// the top 8 bits: 0x01000004 splits into major 1 and minor 4. The link count is 16 bits there.
    /// Birth time is read unconditionally.
    /// </summary>
    private static Stat FromDarwinStat(byte* b)
    {
        int dev = *(int*)(b + 0);
        return new Stat(
            Mode: *(ushort*)(b + 0x04),
            Uid: *(uint*)(b + 0x10),
            Gid: *(uint*)(b + 0x14),
            Device: (uint)dev,
            DeviceMajor: (uint)dev >> 24,
            DeviceMinor: (uint)dev & 0xffffff,
            Inode: *(ulong*)(b + 0x08),
            LinkCount: *(ushort*)(b + 0x06),
            Size: *(long*)(b + 0x60),
            Blocks: *(long*)(b + 0x68),
            AccessSeconds: *(long*)(b + 0x20),
            AccessNanoseconds: *(long*)(b + 0x28),
            ModifySeconds: *(long*)(b + 0x30),
            ModifyNanoseconds: *(long*)(b + 0x38),
            BirthSeconds: *(long*)(b + 0x50),
            BirthNanoseconds: *(long*)(b + 0x58),
            IsMountRoot: false);
    }

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int statx(
        int dirfd,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        int flags,
        uint mask,
        byte* buffer);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int fstatat(
        int dirfd,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        byte* buffer,
        int flags);

    /// <summary>
    /// Bound to open with an explicit mode argument and used only by Create on Linux; the openat
    /// binding carries no mode.
    /// </summary>
    [LibraryImport(Libc, EntryPoint = "open", SetLastError = true)]
    private static partial int open_linux(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        int flags,
        int mode);

    /// <summary>
    /// Takes no mode argument, so files created through this binding get their permission bits from
    /// the fchmod call in Create.
    /// </summary>
    [LibraryImport(Libc, SetLastError = true)]
    private static partial int openat(
        int dirfd,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        int flags);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int close(int fd);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int dup(int fd);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial long pread(int fd, byte* buffer, nuint count, long offset);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial long pwrite(int fd, byte* buffer, nuint count, long offset);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial long lseek(int fd, long offset, int whence);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int ftruncate(int fd, long length);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial long copy_file_range(
        int fdIn,
        long* offIn,
        int fdOut,
        long* offOut,
        nuint length,
        uint flags);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int ioctl(int fd, ulong request, nint argument);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int fsync(int fd);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int fchmod(int fd, int mode);

    [LibraryImport(Libc, EntryPoint = "rename", SetLastError = true)]
    private static partial int rename(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string from,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string to);

    /// <summary>
    /// Linux-only; Rename uses it for the no-replace case.
    /// </summary>
    [LibraryImport(Libc, EntryPoint = "renameat2", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    private static partial int renameat2(
        int fromDir,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string from,
        int toDir,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string to,
        uint flags);

    /// <summary>
    /// Darwin-only counterpart used by Rename for the no-replace case.
    /// </summary>
    [LibraryImport(Libc, EntryPoint = "renamex_np", SetLastError = true)]
    [SupportedOSPlatform("macos")]
    private static partial int renamex_np(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string from,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string to,
        uint flags);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int unlink(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int linkat(
        int fromDir,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string from,
        int toDir,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string to,
        int flags);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int rmdir(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int mkdir(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        uint mode);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int symlink(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string target,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial long readlink(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        byte* buffer,
        nuint size);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial byte* realpath(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        byte* resolved);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int access(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        int mode);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int utimensat(
        int dirfd,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        long* times,
        int flags);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int fchmodat(
        int dirfd,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        uint mode,
        int flags);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int lchown(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        uint uid,
        uint gid);

    /// <summary>
    /// Declared without SetLastError because geteuid does not fail.
    /// </summary>
    [LibraryImport(Libc, EntryPoint = "geteuid")]
    private static partial uint geteuid();

    /// <summary>
    /// fdopendir takes ownership of the descriptor it receives; closedir later closes both the
    /// stream and that descriptor.
    /// </summary>
    [LibraryImport(Libc, SetLastError = true)]
    private static partial nint fdopendir(int fd);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial byte* readdir(nint dir);

    [LibraryImport(Libc, SetLastError = true)]
    private static partial int closedir(nint dir);

    /// <summary>
    /// The l-prefixed Linux calls act on a symlink itself; the Darwin bindings below get the same
    /// effect from the options argument value 1, XATTR_NOFOLLOW.
    /// </summary>
    [LibraryImport(Libc, EntryPoint = "llistxattr", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    private static partial long llistxattr(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        byte* list,
        nuint size);

    [LibraryImport(Libc, EntryPoint = "lgetxattr", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    private static partial long lgetxattr(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string name,
        byte* value,
        nuint size);

    [LibraryImport(Libc, EntryPoint = "lsetxattr", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    private static partial int lsetxattr(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string name,
        byte* value,
        nuint size,
        int flags);

    [LibraryImport(Libc, EntryPoint = "listxattr", SetLastError = true)]
    [SupportedOSPlatform("osx")]
    private static partial long listxattr_darwin(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        byte* list,
        nuint size,
        int options);

    [LibraryImport(Libc, EntryPoint = "getxattr", SetLastError = true)]
    [SupportedOSPlatform("osx")]
    private static partial long getxattr_darwin(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string name,
        byte* value,
        nuint size,
        uint position,
        int options);

    [LibraryImport(Libc, EntryPoint = "setxattr", SetLastError = true)]
    [SupportedOSPlatform("osx")]
    private static partial int setxattr_darwin(
        [MarshalUsing(typeof(Utf8StringMarshaller))] string path,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string name,
        byte* value,
        nuint size,
        uint position,
        int options);

    public static SafeFileHandle Open(string path, int flags, out int error)
        => OpenAt(AT_FDCWD, path, flags, out error);

    /// <summary>
    /// O_CLOEXEC is always added so the descriptor is not inherited across exec. On failure the -1
    /// descriptor is still wrapped, giving an invalid handle, so callers must check error or
    /// IsInvalid before use.
    /// </summary>
    public static SafeFileHandle OpenAt(int directory, string path, int flags, out int error)
    {
        int fd = openat(directory, path, flags | O_CLOEXEC);
        error = fd < 0 ? LastError() : 0;
        return new SafeFileHandle(fd, ownsHandle: true);
    }

    /// <summary>
    /// O_EXCL makes the call fail with EEXIST when the path already exists, and O_NOFOLLOW refuses
    /// a symlink as the final component; extraFlags can add options such as O_DSYNC or O_NONBLOCK.
    /// </summary>
    public static SafeFileHandle Create(string path, int extraFlags, int mode, out int error)
    {
        int flags = O_WRONLY | O_CREAT | O_EXCL | O_NOFOLLOW | O_CLOEXEC | extraFlags;
        int fd = IsLinux
            ? open_linux(path, flags, mode)
            : openat(AT_FDCWD, path, flags);
        error = fd < 0 ? LastError() : 0;
        var handle = new SafeFileHandle(fd, ownsHandle: true);
        // The Darwin branch opens through the mode-less openat binding, so the requested
        // permission bits are applied here on the new descriptor.
        if (fd >= 0 && !IsLinux)
            fchmod(fd, mode);
        return handle;
    }

    /// <summary>
    /// The raw descriptor is valid only while the handle stays open; every I/O helper below goes
    /// through this.
    /// </summary>
    public static int Fd(SafeFileHandle handle) => (int)handle.DangerousGetHandle();

    /// <summary>
    /// pread reads at an explicit offset and leaves the descriptor's file position alone. The call
    /// is retried while interrupted by a signal (EINTR). Returns the byte count, which may be less
    /// than requested, 0 at end of file, or -1 with error set.
    /// </summary>
    public static long Read(SafeFileHandle handle, Span<byte> buffer, long offset, out int error)
    {
        long read;
        fixed (byte* pointer = buffer)
        {
            do
            {
                read = pread(Fd(handle), pointer, (nuint)buffer.Length, offset);
                if (read >= 0)
                    break;
            }
            while ((error = LastError()) == FileSystemError.EINTR);
        }
        // The loop only assigns error on the failure path, so error is settled here from the final
        // result.
        error = read < 0 ? LastError() : 0;
        return read;
    }

    /// <summary>
    /// Mirrors Read using pwrite: it retries on EINTR, may write fewer bytes than requested, and
    /// does not move the file position.
    /// </summary>
    public static long Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long offset, out int error)
    {
        long written;
        fixed (byte* pointer = buffer)
        {
            do
            {
                written = pwrite(Fd(handle), pointer, (nuint)buffer.Length, offset);
                if (written >= 0)
                    break;
            }
            while ((error = LastError()) == FileSystemError.EINTR);
        }
        error = written < 0 ? LastError() : 0;
        return written;
    }

    /// <summary>
    /// Returns the new offset or -1; with SEEK_DATA or SEEK_HOLE, a failure past the last data
    /// region comes back as ENXIO.
    /// </summary>
    public static long Seek(SafeFileHandle handle, long offset, int whence, out int error)
    {
        long position = lseek(Fd(handle), offset, whence);
        error = position < 0 ? LastError() : 0;
        return position;
    }

    public static bool Truncate(SafeFileHandle handle, long length, out int error)
    {
        bool ok = ftruncate(Fd(handle), length) == 0;
        error = ok ? 0 : LastError();
        return ok;
    }

    /// <summary>
    /// Returns bytes copied, which can be less than length, and 0 at the end of the source. Off
    /// Linux no call is made, and it returns -1 with ENOSYS.
    /// </summary>
    public static long CopyRange(
        SafeFileHandle source, long sourceOffset,
        SafeFileHandle destination, long destinationOffset,
        long length, out int error)
    {
        if (!IsLinux)
        {
            error = ENOSYS;
            return -1;
        }

        // The offsets are passed by pointer to the local parameter copies, so the kernel advances
        // those copies while the caller's values and both file positions stay unchanged.
        long result = copy_file_range(
            Fd(source), &sourceOffset,
            Fd(destination), &destinationOffset,
            (nuint)length, 0);
        error = result < 0 ? LastError() : 0;
        return result;
    }

    /// <summary>
    /// The FICLONE ioctl makes the destination share the source's whole contents and takes the
    /// source descriptor as its argument. Off Linux it fails immediately with EOPNOTSUPP.
    /// </summary>
    public static bool Clone(SafeFileHandle destination, SafeFileHandle source, out int error)
    {
        if (!IsLinux)
        {
            error = EOPNOTSUPP;
            return false;
        }

        bool ok = ioctl(Fd(destination), FICLONE, Fd(source)) == 0;
        error = ok ? 0 : LastError();
        return ok;
    }

    public static bool FSync(SafeFileHandle handle, out int error)
    {
        int result;
        // Retried while interrupted by a signal, the same as Read and Write.
        do
        {
            result = fsync(Fd(handle));
        }
        while (result != 0 && LastError() == FileSystemError.EINTR);
        error = result == 0 ? 0 : LastError();
        return result == 0;
    }

    /// <summary>
    /// Linux renameat2 and Darwin renamex_np use different flag values for the same no-replace
    /// behaviour.
    /// </summary>
    private const uint RENAME_NOREPLACE = 1u;
    private const uint RENAME_EXCL = 4u;

    /// <summary>
    /// With noReplace the rename fails with EEXIST when the target exists, checked atomically
    /// inside the call rather than by a separate test first.
    /// </summary>
    public static bool Rename(string from, string to, bool noReplace, out int error)
    {
        int result = noReplace
            ? (IsLinux ? renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE) : renamex_np(from, to, RENAME_EXCL))
            : rename(from, to);
        error = result == 0 ? 0 : LastError();
        return result == 0;
    }

    /// <summary>
    /// Unlink and the one-line wrappers below all report through Check's zero-means-success
    /// convention.
    /// </summary>
    public static bool Unlink(string path, out int error)
        => Check(unlink(path), out error);

    public static bool HardLink(string existing, string newPath, out int error)
        => Check(linkat(AT_FDCWD, existing, AT_FDCWD, newPath, 0), out error);
    public static bool RemoveDirectory(string path, out int error)
        => Check(rmdir(path), out error);
    public static bool MakeDirectory(string path, int mode, out int error)
        => Check(mkdir(path, (uint)mode), out error);
    public static bool MakeSymlink(string target, string path, out int error)
        => Check(symlink(target, path), out error);

    /// <summary>
    /// Only a yes/no answer; the errno is discarded. access checks against the real user id, not
    /// the effective one.
    /// </summary>
    public static bool CanAccess(string path, int mode)
        => access(path, mode) == 0;

    /// <summary>
    /// readlink does not NUL-terminate its output, so the returned byte count bounds the decode;
    /// the target is read into a 4096-byte stack buffer.
    /// </summary>
    public static string? ReadLink(string path, out int error)
    {
        byte* buffer = stackalloc byte[4096];
        long length = readlink(path, buffer, 4096);
        if (length < 0)
        {
            error = LastError();
            return null;
        }
        error = 0;
        return Encoding.UTF8.GetString(new ReadOnlySpan<byte>(buffer, (int)length));
    }

    /// <summary>
    /// realpath writes a NUL-terminated absolute path with symlinks and dot segments resolved; the
    /// terminator's index gives the length, and the whole buffer is decoded if none is found.
    /// </summary>
    public static string? RealPath(string path, out int error)
    {
        byte[] buffer = new byte[4097];
        fixed (byte* pointer = buffer)
        {
            if (realpath(path, pointer) == null)
            {
                error = LastError();
                return null;
            }
        }
        error = 0;
        int length = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
    }

    /// <summary>
    /// The handle must refer to an open directory. Returns entry names without "." and "..", in
    /// readdir order, or null with error set. Names that are not valid UTF-8 are counted in
    /// undecodable instead of being returned.
    /// </summary>
    public static List<string>? ReadDirectory(SafeFileHandle directory, out int undecodable, out int error)
    {
        undecodable = 0;
        // fdopendir consumes the descriptor it is handed, so give it a duplicate instead of
        // invalidating the caller's handle out from under it.
        int duplicate = dup(Fd(directory));
        if (duplicate < 0)
        {
            error = LastError();
            return null;
        }
        nint stream = fdopendir(duplicate);
        if (stream == 0)
        {
            error = LastError();
            close(duplicate);
            return null;
        }

        List<string> names = [];
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            while (true)
            {
                // readdir returns null both at the end of the stream and on error; errno is
                // cleared beforehand so that a nonzero value afterwards can only mean failure.
                Marshal.SetLastPInvokeError(0);
                byte* entry = readdir(stream);
                if (entry == null)
                {
                    int readError = Marshal.GetLastPInvokeError();
                    error = readError == 0 ? 0 : Normalize(readError);
                    return error == 0 ? names : null;
                }
                // Offset of d_name in struct dirent: 8-byte inode, 8-byte offset, 2-byte record
                // length and 1-byte type give 19 on Linux; Darwin also has a 2-byte name length,
                // giving 21.
                byte* name = entry + (IsLinux ? 19 : 21);
                int length = 0;
                // The name length comes from scanning for its NUL terminator rather than from the
                // record length.
                while (name[length] != 0)
                    length++;
                // Skip "." and "..".
                if (length == 1 && *name == '.') continue;
                if (length == 2 && *name is (byte)'.' && name[1] == '.') continue;
                try
                {
                    names.Add(utf8.GetString(new ReadOnlySpan<byte>(name, length)));
                }
                catch (DecoderFallbackException)
                {
                    // A name that is not valid UTF-8 (legal on Unix) is skipped rather than
                    // aborting the whole traversal.
                    undecodable++;
                }
            }
        }
        finally
        {
            // Runs on every exit path, including normal end of stream and a read error. It closes
            // the duplicated descriptor while the caller's handle stays open.
            closedir(stream);
        }
    }

    /// <summary>
    /// Uses a two-step pattern: a null-buffer call returns the size needed, then a second call
    /// fills the buffer. Symlinks are not followed. Returns an empty list when there are no
    /// attributes, and null with error on failure.
    /// </summary>
    public static List<string>? ListAttributes(string path, out int error)
    {
        long size = IsLinux ? llistxattr(path, null, 0) : listxattr_darwin(path, null, 0, 1 /* XATTR_NOFOLLOW */);
        if (size < 0)
        {
            error = LastError();
            return null;
        }
        var names = new List<string>();
        error = 0;
        if (size == 0)
            return names;
        // Leave some slack in case the listing grows between the sizing call and the read.
        byte[] buffer = new byte[size + 256];
        fixed (byte* pointer = buffer)
        {
            size = IsLinux
                ? llistxattr(path, pointer, (nuint)buffer.Length)
                : listxattr_darwin(path, pointer, (nuint)buffer.Length, 1);
        }
        if (size < 0)
        {
            error = LastError();
            return null;
        }
        // The listing is NUL-separated names: "user.a\0user.b\0" yields ["user.a", "user.b"].
        // Empty segments are skipped, and the loop is bounded by the byte count the second call
        // returned, not the buffer length.
        int start = 0;
        for (int index = 0; index < size; index++)
        {
            if (buffer[index] != 0)
                continue;
            if (index > start)
                names.Add(Encoding.UTF8.GetString(buffer, start, index - start));
            start = index + 1;
        }
        return names;
    }

    /// <summary>
    /// Same size-then-read pattern as ListAttributes, without following symlinks. A missing
    /// attribute surfaces as ENODATA after normalization.
    /// </summary>
    public static byte[]? GetAttribute(string path, string name, out int error)
    {
        long size = IsLinux ? lgetxattr(path, name, null, 0) : getxattr_darwin(path, name, null, 0, 0u, 1);
        if (size < 0)
        {
            error = LastError();
            return null;
        }
        byte[] value = new byte[size];
        fixed (byte* pointer = value)
        {
            size = IsLinux ? lgetxattr(path, name, pointer, (nuint)value.Length) : getxattr_darwin(path, name, pointer, (nuint)value.Length, 0u, 1);
        }
        if (size < 0)
        {
            error = LastError();
            return null;
        }
        error = 0;
        // If the value shrank between the two calls, only the bytes actually returned are kept: 10
        // allocated and 8 read gives an 8-byte copy.
        return size == value.Length ? value : value[..(int)size];
    }

    public static bool SetAttribute(string path, string name, byte[] value, out int error)
    {
        // 0 replaces an existing attribute and creates a missing one.
        int result;
        fixed (byte* pointer = value)
        {
            result = IsLinux
                ? lsetxattr(path, name, pointer, (nuint)value.Length, 0)
                : setxattr_darwin(path, name, pointer, (nuint)value.Length, 0u, 1 /* XATTR_NOFOLLOW */);
        }
        return Check(result, out error);
    }

    /// <summary>
    /// Sets a path's access and modification times without following a final symlink. With
    /// keepAccess the access time is left unchanged and accessSeconds is ignored.
    /// </summary>
    public static bool SetTimes(
        string path,
        long accessSeconds, long accessNanoseconds,
        long modifySeconds, long modifyNanoseconds,
        bool keepAccess,
        out int error)
    {
        // Laid out as two timespec structs, access then modify, each holding 64-bit seconds
        // followed by nanoseconds.
        long* times = stackalloc long[4];
        times[0] = accessSeconds;
        times[1] = keepAccess ? UTIME_OMIT : accessNanoseconds;
        times[2] = modifySeconds;
        times[3] = modifyNanoseconds;
        return Check(utimensat(AT_FDCWD, path, times, AT_SYMLINK_NOFOLLOW), out error);
    }

    /// <summary>
    /// The Linux branch passes no flags, so a symlink there has its target changed; the Darwin
    /// branch changes the link itself.
    /// </summary>
    public static bool SetMode(string path, int mode, out int error)
        => Check(fchmodat(AT_FDCWD, path, (uint)mode, IsLinux ? 0 : AT_SYMLINK_NOFOLLOW), out error);
    public static bool SetModeOf(SafeFileHandle handle, int mode, out int error)
        => Check(fchmod(Fd(handle), mode), out error);
    /// <summary>
    /// lchown changes the owner of a symlink itself rather than its target.
    /// </summary>
    public static bool SetOwner(string path, uint uid, uint gid, out int error)
        => Check(lchown(path, uid, gid), out error);
    /// <summary>
    /// Calls geteuid on every read; nothing is cached.
    /// </summary>
    public static uint EffectiveUserId => geteuid();

    /// <summary>
    /// Turns the C convention of 0 for success and -1 for failure into a bool, taking errno only on
    /// failure.
    /// </summary>
    private static bool Check(int result, out int error)
    {
        error = result == 0 ? 0 : LastError();
        return result == 0;
    }

    /// <summary>
    /// Reads the errno saved by the most recent SetLastError P/Invoke on the current thread and
    /// converts it to Linux numbering.
    /// </summary>
    public static int LastError() => Normalize(Marshal.GetLastPInvokeError());

    /// <summary>The linux E* value to return to managed code.</summary>
    public static int Normalize(int raw)
    {
        // Linux values pass through unchanged. On Darwin, only the listed numbers are remapped and
        // everything else is returned as is, for example Darwin 62 (ELOOP) becomes 40.
        if (IsLinux)
            return raw;
        return raw switch
        {
            // ENOENT/EACCES/ENOMEM/EMFILE/EXDEV/EBADF/EINTR/EFAULT already agree.
            35 /*EAGAIN*/ => 11 /*EAGAIN*/,
            45 /*ENOTSUP*/ => 95 /*EOPNOTSUPP*/,
            62 /*ELOOP*/ => 40 /*ELOOP*/,
            63 /*ENAMETOOLONG*/ => 36,
            66 /*ENOTEMPTY*/ => 39,
            69 /*EDQUOT*/ => 122 /*EDQUOT*/,
            70 /*ESTALE*/ => 116,
            78 /*ENOSYS*/ => 38,
            89 /*ECANCELED*/ => 125,
            93 /*ENOATTR*/ => 61 /*ENODATA*/,
            102 /*EOPNOTSUPP on BSD*/ => 95,
            _ => raw
        };
    }

    /// <summary>The native errno for a linux E* value (inverse of Normalize).</summary>
    public static int Denormalize(int linux)
    {
        // Maps Linux numbering back to Darwin for values handed to native code. Darwin 45 and 102
        // both normalize to 95, and 95 maps back to 45, so a round trip of 102 ends at 45.
        if (IsLinux)
            return linux;
        return linux switch
        {
            11 => 35,
            95 => 45,
            40 => 62,
            36 => 63,
            39 => 66,
            122 => 69,
            116 => 70,
            38 => 78,
            125 => 89,
            61 => 93,
            _ => linux
        };
    }
}
