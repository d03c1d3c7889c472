namespace AlneRio.Core.FileSystem;

/// <summary>
/// Reports volumes - drives and shares - coming and going, by their mount point.
/// </summary>
public interface IVolumeMonitor : IDisposable
{
    event Action<string>? VolumeRemoved;
    event Action<string>? VolumeArrived;
}

/// <summary>
/// The <see cref="IVolumeMonitor"/> that polls the mount list of <c>/proc/self/mountinfo</c>.
/// </summary>
public sealed class PollingVolumeMonitor : IVolumeMonitor
{
    /// <summary>
    /// Source of the mount points of the drives and shares present right now.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _snapshot;

    private readonly TimeSpan _interval;
    private readonly Lock _lock = new();

    private System.Threading.Timer? _timer;
    private HashSet<string> _known = new(StringComparer.Ordinal);
    private volatile bool _started;

    /// <summary>Nonzero while a poll is running; an overlapping one is skipped.</summary>
    private int _polling;

    /// <summary>
    /// Polls every <paramref name="interval"/> (two seconds by default), taking the present roots
    /// from <paramref name="snapshot"/> (by default <see cref="PresentDriveRoots"/>).
    /// </summary>
    public PollingVolumeMonitor(TimeSpan? interval = null, Func<IReadOnlyCollection<string>>? snapshot = null)
    {
        _interval = interval ?? TimeSpan.FromSeconds(2);
        _snapshot = snapshot ?? PresentDriveRoots;
    }

    public event Action<string>? VolumeRemoved;

    public event Action<string>? VolumeArrived;

    /// <summary>
    /// Takes the mounts as they are now, then polls them afterward. Starting again stops first.
    /// </summary>
    public void Start()
    {
        using var scope = _lock.EnterScope();
        _timer?.Dispose();
        // The baseline makes mounts that exist at start never count as arrived.
        _known = new HashSet<string>(_snapshot(), StringComparer.Ordinal);
        _started = true;
        _timer = new System.Threading.Timer(_ => Poll(), null, _interval, _interval);
    }

    /// <summary>
    /// Quiet from here on - a poll already past its check still reports, after
    /// disposal.
    /// </summary>
    public void Stop()
    {
        using var scope = _lock.EnterScope();
        _started = false;
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// One comparison with what the previous one saw: gone roots before arrived ones, each
    /// group alphabetical. The timer calls this; a test calls it directly, with a fixed
    /// snapshot, in place of waiting for the timer.
    /// </summary>
    public void Poll()
    {
        // A timer callback can still be running when the next one fires; the exchange lets only
        // one poll run at a time, and the other returns at once.
        if (!_started || Interlocked.Exchange(ref _polling, 1) == 1)
        {
            return;
        }

        try
        {
            // The snapshot is read outside the lock, so a slow mount read never holds up Start or
            // Stop.
            var current = new HashSet<string>(_snapshot(), StringComparer.Ordinal);
            List<string> gone, arrived;
            using (var scope = _lock.EnterScope())
            {
                // Stop may have run while the snapshot was being read; checking again here keeps a
                // stopped monitor from updating its state.
                if (!_started)
                {
                    return;
                }

                gone = _known.Where(root => !current.Contains(root)).Order(StringComparer.Ordinal).ToList();
                arrived = current.Where(root => !_known.Contains(root)).Order(StringComparer.Ordinal).ToList();
                _known = current;
            }

            // Handlers run outside the lock, so a slow handler does not hold up Start or Stop.
            foreach (var root in gone)
            {
                VolumeRemoved?.Invoke(root);
            }

            foreach (var root in arrived)
            {
                VolumeArrived?.Invoke(root);
            }
        }
        finally
        {
            // Cleared in finally, so a throwing snapshot or handler does not block every later
            // poll.
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>Every drive or share mount point, as /proc/self/mountinfo renders it.</summary>
    public static IReadOnlyCollection<string> PresentDriveRoots() =>
        Mounts.All().Where(IsDriveOrShare).Select(mount => mount.MountPoint).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// A FUSE mount counts unless its type is one of the three listed.
    /// </summary>
    internal static bool IsDriveOrShare(MountInfo mount) =>
        mount.IsBlockDevice || mount.IsNetwork
        || (mount.FileSystemType.StartsWith("fuse.", StringComparison.Ordinal)
            && mount.FileSystemType is not ("fuse.portal" or "fuse.gvfsd-fuse" or "fuse.kio-fuse"));
}
