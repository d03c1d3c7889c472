using System.Runtime.InteropServices;
using AlneRio.Core.Resources;

namespace AlneRio.Core.FileSystem;

/// <summary>
/// Operating-system error numbers in Linux errno numbering, and the helpers that classify failures by them.
/// </summary>
/// <remarks>
/// The .NET runtime reports some of these codes in a different numbering on some platforms — notably
/// <c>IOException.HResult</c> on macOS — so compare what <see cref="FileSystemError.ErrnoOf"/> returns against
/// these constants rather than a raw runtime value.
/// </remarks>
public static class FileSystemError
{
    /// <summary>Operation not permitted.</summary>
    public const int EPERM = 1;

    /// <summary>No such file or directory.</summary>
    public const int ENOENT = 2;

    /// <summary>Interrupted system call.</summary>
    public const int EINTR = 4;

    /// <summary>Input/output error.</summary>
    public const int EIO = 5;

    /// <summary>No such device or address.</summary>
    public const int ENXIO = 6;

    /// <summary>Bad file descriptor.</summary>
    public const int EBADF = 9;

    /// <summary>Resource temporarily unavailable.</summary>
    public const int EAGAIN = 11;

    /// <summary>Cannot allocate memory.</summary>
    public const int ENOMEM = 12;

    /// <summary>Permission denied.</summary>
    public const int EACCES = 13;

    /// <summary>Device or resource busy.</summary>
    public const int EBUSY = 16;

    /// <summary>File exists.</summary>
    public const int EEXIST = 17;

    /// <summary>Invalid cross-device link.</summary>
    public const int EXDEV = 18;

    /// <summary>No such device.</summary>
    public const int ENODEV = 19;

    /// <summary>Not a directory.</summary>
    public const int ENOTDIR = 20;

    /// <summary>Is a directory.</summary>
    public const int EISDIR = 21;

    /// <summary>Invalid argument.</summary>
    public const int EINVAL = 22;

    /// <summary>Text file busy.</summary>
    public const int ETXTBSY = 26;

    /// <summary>File too large.</summary>
    public const int EFBIG = 27;

    /// <summary>No space left on device.</summary>
    public const int ENOSPC = 28;

    /// <summary>Read-only file system.</summary>
    public const int EROFS = 30;

    /// <summary>Too many links.</summary>
    public const int EMLINK = 31;

    /// <summary>File name too long.</summary>
    public const int ENAMETOOLONG = 36;

    /// <summary>Function not implemented.</summary>
    public const int ENOSYS = 38;

    /// <summary>Directory not empty.</summary>
    public const int ENOTEMPTY = 39;

    /// <summary>Too many levels of symbolic links.</summary>
    public const int ELOOP = 40;

    /// <summary>No data available (also <c>ENOATTR</c> on Linux).</summary>
    public const int ENODATA = 61;

    /// <summary>Link has been severed.</summary>
    public const int ENOLINK = 67;

    /// <summary>Communication error on send.</summary>
    public const int ECOMM = 70;

    /// <summary>Operation not supported.</summary>
    public const int EOPNOTSUPP = 95;

    /// <summary>Network is down.</summary>
    public const int ENETDOWN = 100;

    /// <summary>Network is unreachable.</summary>
    public const int ENETUNREACH = 101;

    /// <summary>Software caused connection abort.</summary>
    public const int ECONNABORTED = 103;

    /// <summary>Connection reset by peer.</summary>
    public const int ECONNRESET = 104;

    /// <summary>Transport endpoint is not connected.</summary>
    public const int ENOTCONN = 107;

    /// <summary>Connection timed out.</summary>
    public const int ETIMEDOUT = 110;

    /// <summary>Host is down.</summary>
    public const int EHOSTDOWN = 112;

    /// <summary>No route to host.</summary>
    public const int EHOSTUNREACH = 113;

    /// <summary>Stale file handle.</summary>
    public const int ESTALE = 116;

    /// <summary>Remote I/O error.</summary>
    public const int EREMOTEIO = 121;

    /// <summary>Quota exceeded.</summary>
    public const int EDQUOT = 122;

    /// <summary>No medium found.</summary>
    public const int ENOMEDIUM = 123;

    /// <summary>Wrong medium type.</summary>
    public const int EMEDIUMTYPE = 124;

    /// <summary>Operation canceled.</summary>
    public const int ECANCELED = 125;

    /// <summary>
    /// The operating-system error number carried by an exception.
    /// </summary>
    /// <remarks>
    /// The error may be the exception itself or one further down the <see cref="Exception.InnerException"/> chain.
    /// Returns <c>0</c> when no number is available — the staging area treats an unknown number as
    /// <i>unavailable</i> rather than guessing one.
    /// </remarks>
    /// <param name="error">The exception to classify.</param>
    /// <returns>An operating-system error number, or <c>0</c> for an exception that carries none.</returns>
    public static int ErrnoOf(Exception error)
    {
        // Walks the exception and then its inner exceptions, outermost first, and returns the
        // first number found. A wrapper that carries no number defers to the exception it wraps.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                // FileSystemException derives from IOException, so this case has to stay ahead of
                // the IOException one. Otherwise its Errno would be bypassed in favour of the
                // HResult path.
                case FileSystemException fileSystemError:
                    return fileSystemError.Errno;
                // These are IOException subclasses. They are matched before the general
                // IOException case, which would otherwise take them by HResult or skip them.
                case FileNotFoundException:
                case DirectoryNotFoundException:
                    return ENOENT;
                case PathTooLongException:
                    return ENAMETOOLONG;
                case UnauthorizedAccessException:
                    return EACCES;
                case OperationCanceledException:
                    return ECANCELED;
                // An IOException whose HResult is not a small positive number falls out of the
                // switch, and the search goes on to its inner exception.
                case IOException io:
                {
                    // A small positive HResult is the raw operating-system error of the failed call.
                    var hResult = io.HResult;
                    // This rules out zero, negative HRESULT-style codes such as 0x80070005, and
                    // anything 4096 or above. Example: on macOS an HResult of 66 becomes
                    // ENOTEMPTY, 39.
                    if (hResult is > 0 and < 4096)
                        return Posix.Normalize(io.HResult);
                    break;
                }
            }
        }
        // Nothing anywhere in the chain carried a number.
        return 0;
    }

    /// <summary>Whether an operating-system error number means a volume went away or the device failed.</summary>
    public static bool IndicatesVolumeLoss(int errno) => errno
        is EIO or ENXIO or ENODEV or ENOLINK or ECOMM or ENETDOWN or ENETUNREACH or ECONNABORTED or ECONNRESET
            or ENOTCONN or EHOSTDOWN or EHOSTUNREACH or ESTALE or EREMOTEIO or ENOMEDIUM;

    /// <summary>Whether an operating-system error number means the volume is full.</summary>
    public static bool IndicatesDiskFull(int errno) => errno is ENOSPC or EDQUOT;

    /// <summary>Whether an exception means a privileged operation was refused for lack of the privilege rather than for a bad argument.</summary>
    public static bool IsPrivilegeNotHeld(Exception error)
    {
        var errno = ErrnoOf(error);
        // An exception with no number (0) is never taken as a missing privilege.
        return errno is EPERM or EOPNOTSUPP;
    }

    /// <summary>Whether an exception means a write collided with something already present at the destination.</summary>
    public static bool IsAlreadyExists(Exception error)
    {
        var errno = ErrnoOf(error);
        // ENOTEMPTY counts as well, because renaming onto a non-empty directory can report it
        // instead of EEXIST.
        return errno is EEXIST or ENOTEMPTY;
    }

    /// <summary>The operating system's own wording for a number, for the messages the staging area puts in a log.</summary>
    /// <remarks>
    /// <para>
    /// Empty for <c>0</c>: the staging area's own <i>unavailable</i> wording is the better report than a
    /// placeholder like <c>errno 0</c>.
    /// </para>
    /// <para>
    /// The runtime expects a raw value but receives one in the numbering application code uses everywhere else,
    /// so the number is converted back first.
    /// </para>
    /// </remarks>
    public static string SystemMessage(int errno) =>
        errno == 0 ? "" : Marshal.GetPInvokeErrorMessage(Posix.Denormalize(errno));

    /// <summary>Builds the one exception used for every filesystem failure with its operating-system error code.</summary>
    internal static IOException Create(int errno, string operation, string path) =>
        new FileSystemException(
            string.Format(Strings.FileSystem_OperationFailed, operation, path, SystemMessage(errno)),
            errno,
            path);

    /// <summary>The operating-system error from the most recent filesystem call by the current thread.</summary>
    internal static IOException Last(string operation, string path) => Create(Posix.LastError(), operation, path);
}

/// <summary>
/// A filesystem failure that carries the operating-system error code behind it, on every platform the application
/// runs on.
/// </summary>
/// <remarks>
/// The staging area reports an <i>unavailable</i> measurement rather than guessing one from the message, and a test
/// decides whether a fault is programmed or genuine from the same number, so a caller never has to sort one failure
/// kind from another by reading a sentence.
/// </remarks>
public sealed class FileSystemException : IOException
{
    /// <inheritdoc />
    public FileSystemException(string message, int errno, string path) : base(message, errno)
    {
        // The base constructor also stores errno as HResult, so HResult equals Errno here. ErrnoOf
        // reads Errno before it would ever reach the HResult branch.
        Errno = errno;
        Path = path;
    }

    /// <summary>
    /// The operating-system error the failure stands for — directly comparable with
    /// <see cref="FileSystemError"/>'s constants on every platform, unlike <see cref="IOException.HResult"/>,
    /// which on macOS and Windows is a different numbering.
    /// </summary>
    public int Errno { get; }

    /// <summary>The filesystem path the operation was applied to.</summary>
    public string Path { get; }
}
