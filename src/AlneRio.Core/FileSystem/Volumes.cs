using System.Globalization;
using System.Text;

namespace AlneRio.Core.FileSystem;

/// <summary>
/// A block device as Linux knows it.
/// </summary>
///
/// <param name="VolumeUuid">
/// Filesystem UUID; unique among mounted filesystems. Use this, never the mount point, to
/// recognize a volume.
/// </param>
///
/// <param name="MountPoints">
/// Every place the filesystem is currently mounted; may be several.
/// </param>
public sealed record MountedVolume(string VolumeUuid, IReadOnlyList<string> MountPoints);

/// <summary>
/// One parsed line of <c>/proc/self/mountinfo</c>. Fields are escaped with octal sequences
/// (space is <c>\040</c>) and kernel-controlled, so unescape before interpreting.
/// </summary>
public sealed record MountInfo(
    long Id,
    uint Major,
    uint Minor,
    string Root,
    string MountPoint,
    string Options,
    string FileSystemType,
    string Source,
    string SuperOptions)
{
    /// <summary>The device as "major:minor".</summary>
    public string DeviceKey => $"{Major}:{Minor}";

    /// <summary>
    /// Names are compared ordinally, so a type differing only in case is not treated as network.
    /// </summary>
    private static readonly HashSet<string> NetworkTypes = new(StringComparer.Ordinal)
    {
        "nfs", "nfs4", "cifs", "smb3", "smbfs", "ncpfs", "9p", "afs", "ceph", "glusterfs",
        "lustre", "gfs2", "ocfs2", "fuse.sshfs", "fuse.rclone", "fuse.s3fs", "fuse.gcsfuse",
        "fuse.davfs", "davfs", "fuse.glusterfs", "fuse.cephfs",
    };

    /// <summary>
    /// Network filesystem, or a FUSE filesystem of a known network kind (sshfs, rclone, s3fs,
    /// gcsfuse, davfs and others).
    /// </summary>
    public bool IsNetwork => NetworkTypes.Contains(FileSystemType);

    /// <summary>Names differing only in case are different files.</summary>
    public bool IsCaseSensitive => FileSystemType switch
    {
        // always case-insensitive
        "vfat" or "cifs" or "smb3" or "msdos" or "exfat" or "smbfs" or "hfsplus" => false,

        // NTFS3: a per-mount option 'nocase'
        "ntfs" or "ntfs3" => !HasOption("nocase"),

        _ => true
    };

    /// <summary>Time resolution; coarser stamps every file as changed each sync.</summary>
    public bool KeepsPreciseTimes => !IsNetwork && FileSystemType is
        "ext4" or "f2fs" or "btrfs" or "tmpfs" or "ntfs3" or "ramfs" or "xfs" or "zfs" or "jfs" or
        "bcachefs" or "nilfs2";

    /// <summary>Copy-on-write reflinks, so Duplicate costs next to nothing.</summary>
    public bool SupportsCloning => FileSystemType is
        "btrfs" or "xfs" or "bcachefs" or "ocfs2";

    /// <summary>False: can't faithfully record and restore executable bits.</summary>
    public bool KeepsUnixPermissions => FileSystemType switch
    {
        "vfat" or "msdos" or "exfat" => false,
        "ntfs" or "ntfs3" or "fuseblk" => HasOption("acl") || HasOption("permissions"),
        "cifs" or "smb3" => HasOption("unix") || HasOption("posix") || HasOption("cifsacl"),
        _ => true
    };

    /// <summary>A partition or whole disk, as opposed to network/CD-ROM/tmpfs.</summary>
    /// <remarks>Decided by the source starting with "/dev/".</remarks>
    public bool IsBlockDevice => Source.StartsWith("/dev/", StringComparison.Ordinal);

    /// <summary>
    /// An option matches by name alone or as name=value, in either the per-mount or the superblock
    /// list. So "acl" matches "acl" and "acl=1" but not "noacl".
    /// </summary>
    private bool HasOption(string name) =>
        Options.Split(',')
            .Concat(SuperOptions.Split(','))
            .Any(option => option == name || option.StartsWith(name + "=", StringComparison.Ordinal));
}

/// <summary>
/// Parses <c>/proc/self/mountinfo</c> and queries volumes. No shell, no <c>mount(1)</c> - all of it
/// fed on a raw file read.
/// </summary>
public static class Mounts
{
    /// <remarks>
    /// The process's own mount namespace.
    /// </remarks>
    private const string MountInfoPath = "/proc/self/mountinfo";

    /// <summary>
    /// Every mount in this process's namespace. Empty on an unreadable <c>proc</c> rather than an
    /// exception: a monitor polling through a transient I/O error must keep its last known state,
    /// and anything query-shaped simply finds nothing.
    /// </summary>
    public static IReadOnlyList<MountInfo> All()
    {
        try
        {
            // Without procfs the file is absent and the result is an empty list.
            return File.Exists(MountInfoPath)
                ? Parse(File.ReadAllLines(MountInfoPath))
                : Array.Empty<MountInfo>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<MountInfo>();
        }
    }

    /// <summary>
    /// Parses lines of the form:
    /// <code>id parent maj:min root mount-point options [optional...] - fstype source superopts</code>
    /// The <c>-</c> separator anchors the optional tags, which may span multiple fields. Lines that
    /// don't parse are skipped.
    /// </summary>
    public static IReadOnlyList<MountInfo> Parse(IEnumerable<string> lines)
    {
        var mounts = new List<MountInfo>();
        foreach (var line in lines)
        {
            // Every space inside a field is escaped as \040, so splitting on single spaces keeps
            // each field whole.
            var fields = line.Split(' ');
            var separator = Array.IndexOf(fields, "-");
            // The six fixed fields, at indices 0 to 5, must come before the first "-", and at
            // least the filesystem type must follow it. A shorter line is skipped rather than
            // misread.
            if (separator < 6 || separator + 1 >= fields.Length)
            {
                continue;
            }

            var device = fields[2].Split(':');
            // NumberStyles.None accepts bare digits only, with no sign, whitespace or separators.
            // A line whose id or device does not parse is dropped.
            if (device.Length == 2
                && long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && uint.TryParse(device[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                && uint.TryParse(device[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            {
                mounts.Add(new MountInfo(
                    Id: id,
                    Major: major,
                    Minor: minor,
                    Root: Unescape(fields[3]),
                    MountPoint: Unescape(fields[4]),
                    Options: fields[5],
                    FileSystemType: fields[separator + 1],
                    Source: separator + 2 < fields.Length ? Unescape(fields[separator + 2]) : "",
                    SuperOptions: separator + 3 < fields.Length ? fields[separator + 3] : ""));
            }
        }

        return mounts;
    }

    /// <summary>
    /// The mount backing the volume <paramref name="device"/> refers to. The mount ID decides
    /// when given; otherwise, of the mounts on that device, the one with the longest mount point
    /// containing <paramref name="path"/>, else the last one listed.
    /// </summary>
    public static MountInfo? ForDevice(ulong device, ulong mountId, string? path = null)
    {
        var mounts = All();
        // Zero means no mount ID was given. An ID that is no longer listed also falls through to
        // matching by device.
        if (mountId != 0)
        {
            // The ID is compared as a long, so a mountId above long.MaxValue wraps negative and
            // never matches, since IDs parse without a sign. If an ID appears on several lines,
            // the later line wins.
            var byId = mounts.LastOrDefault(mount => mount.Id == (long) mountId);
            if (byId is not null)
            {
                return byId;
            }
        }

        // The device number carries the major in its upper 32 bits and the minor in its lower 32,
        // so 0x0000000800000001 splits into major 8 and minor 1.
        var major = (uint) (device >> 32);
        var minor = (uint) (device & 0xFFFFFFFF);
        var onDevice = mounts.Where(mount => mount.Major == major && mount.Minor == minor).ToList();
        if (path is not null)
        {
            var containing = onDevice.Where(mount => PathRules.IsSameOrInside(path, mount.MountPoint)).ToList();
            if (containing.Count > 0)
            {
                // With nested mounts of one device, such as bind mounts, the deepest mount point
                // containing the path wins. For /mnt and /mnt/data, the path /mnt/data/x picks
                // /mnt/data. Among equal lengths, MaxBy keeps the first.
                return containing.MaxBy(mount => mount.MountPoint.Length);
            }
        }

        // This is null when nothing is mounted from the device.
        return onDevice.LastOrDefault();
    }

    /// <summary>
    /// The mount containing <paramref name="path"/>, on any device. Longest mount point wins, and
    /// of two stacked on the same one the more recent.
    /// </summary>
    public static MountInfo? Containing(string path, IReadOnlyList<MountInfo>? mounts = null) =>
        (mounts ?? All())
        .Where(mount => PathRules.IsSameOrInside(path, mount.MountPoint))
        .Select((mount, index) => (mount, index))
        .OrderByDescending(item => item.mount.MountPoint.Length)
        .ThenByDescending(item => item.index)
        .Select(item => item.mount)
        .FirstOrDefault();

    /// <summary>
    /// The filesystem UUID of the device, from <c>/dev/disk/by-uuid</c>. The UUID - never the mount
    /// point, which differs between computers - is what recognizes a volume.
    /// </summary>
    public static string? UuidOf(string devicePath) => NameIn("/dev/disk/by-uuid", devicePath);

    /// <summary>The filesystem label - the name folks see on their desktop.</summary>
    public static string? LabelOf(string devicePath)
    {
        var label = NameIn("/dev/disk/by-label", devicePath);
        // Only by-label names are udev-escaped; by-uuid names are used as listed.
        return label is null ? null : UnescapeUdev(label);
    }

    /// <summary>
    /// The device for a filesystem UUID, from <c>/dev/disk/by-uuid</c>.
    /// </summary>
    /// <remarks>
    /// When no entry matches exactly, the UUID is looked up ignoring case.
    /// </remarks>
    public static string? DeviceOfUuid(string uuid)
    {
        var entry = Path.Join("/dev/disk/by-uuid", uuid);
        // Any existing entry under the exact name counts. The case-insensitive scan runs only when
        // nothing exists there, and it yields null if nothing matches.
        return !(File.Exists(entry) || Directory.Exists(entry))
            ? FindIgnoringCase("/dev/disk/by-uuid", uuid)
            : Resolve(entry);
    }

    /// <summary>
    /// Whether the disk the device belongs to is pluggable (USB, FireWire, SD, memory stick) rather
    /// than fixed storage.
    /// </summary>
    public static bool IsRemovableDevice(string devicePath)
    {
        try
        {
            // Resolve follows a link such as a by-uuid entry to the real node, so that its file
            // name can name a /sys/class/block entry.
            var disk = Path.GetFileName(Resolve(devicePath));
            var sysentry = Path.Join("/sys/class/block", disk);
            if (!Directory.Exists(sysentry))
            {
                return false;
            }

            // Entries under /sys/class/block are symlinks into the device tree. The resolved path
            // shows the bus the disk hangs from.
            var sysfsDevice = Resolve(sysentry);
            if (sysfsDevice.Contains("/usb", StringComparison.Ordinal) || sysfsDevice.Contains("/firewire", StringComparison.Ordinal) ||
                sysfsDevice.Contains("/mmc", StringComparison.Ordinal) || sysfsDevice.Contains("/memstick", StringComparison.Ordinal))
            {
                return true;
            }

            // The removable flag, on the device itself or on the whole disk holding the partition.
            foreach (var flag in new[] { Path.Join(sysfsDevice, "removable"), Path.Join(Path.GetDirectoryName(sysfsDevice) ?? sysfsDevice, "removable") })
            {
                // For a partition, the parent directory in sysfs is the whole disk. A flag file
                // that does not exist is skipped.
                if (File.Exists(flag) && File.ReadAllText(flag).Trim() == "1")
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // This is also reached on an I/O or permission error, so an undeterminable device counts
        // as fixed.
        return false;
    }

    // --- Misc ---

    /// <remarks>
    /// The entries are symlinks such as "../../sda1"; <see cref="Resolve"/> makes their targets
    /// absolute and canonical, and the symlink's own file name is what we're after.
    /// </remarks>
    private static string? NameIn(string folder, string devicePath)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            var device = Resolve(devicePath);
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                // Both sides are resolved, so a relative link target such as ../../sda1 compares
                // equal to /dev/sda1. The first matching entry wins.
                if (Resolve(entry) == device)
                {
                    return Path.GetFileName(entry);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    /// <summary>The entry ignoring the case of <paramref name="name"/>, if there is one.</summary>
    private static string? FindIgnoringCase(string folder, string name)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                {
                    return Resolve(entry);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    /// <remarks>
    /// Resolving links everywhere - <c>/dev/disk/by-uuid</c> is all symlinks.
    /// </remarks>
    public static string Resolve(string path) => Posix.RealPath(path, out _) ?? path;

    /// <summary>
    /// Undoes mountinfo escaping: "\040" (space), "\011" (tab), "\012" (newline), "\134" (backslash).
    /// Anything else passes through. The bytes are decoded as UTF-8.
    /// </summary>
    internal static string Unescape(string field)
    {
        // Without a backslash there is nothing to undo, and the field is returned as is.
        if (!field.Contains('\\'))
        {
            return field;
        }

        var bytes = new List<byte>();
        for (var i = 0; i < field.Length; i++)
        {
            // A backslash not followed by three octal digits within the field is kept as a literal
            // character.
            if (field[i] == '\\' && i + 3 < field.Length
                && IsOctal(field[i + 1]) && IsOctal(field[i + 2]) && IsOctal(field[i + 3]))
            {
                // The digits are read as octal, so \040 gives 0*64 + 4*8 + 0 = 32, which is a
                // space.
                bytes.Add((byte) ((field[i + 1] - '0') * 64 + (field[i + 2] - '0') * 8 + (field[i + 3] - '0')));
                i += 3;
            }
            else
            {
                // Literal characters are re-encoded to UTF-8 so that escaped bytes and plain text
                // form one byte sequence, decoded once. Invalid sequences become replacement
                // characters.
                bytes.AddRange(Encoding.UTF8.GetBytes(field[i].ToString()));
            }
        }

        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Undoes udev's <c>\xNN</c> escaping of the names under <c>/dev/disk/by-label</c>; the bytes
    /// are decoded as UTF-8.
    /// </summary>
    internal static string UnescapeUdev(string name)
    {
        if (!name.Contains("\\x", StringComparison.Ordinal))
        {
            return name;
        }

        var bytes = new List<byte>();
        for (var i = 0; i < name.Length; i++)
        {
            // This needs "\x" plus two hex digits, so "My\x20Disk" becomes "My Disk". Anything
            // else is kept literally.
            if (name[i] == '\\' && i + 3 < name.Length && name[i + 1] == 'x'
                && byte.TryParse(name.AsSpan(i + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                bytes.Add(value);
                // This skips the 'x' and the two digits; the loop's own increment passes the
                // backslash.
                i += 3;
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(name[i].ToString()));
            }
        }

        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static bool IsOctal(char c) => c is >= '0' and <= '7';
}
