using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;

namespace AlneRio.Core.Recovery;

/// <summary>
/// Manages the staging root and the per-run directories under it. Everything in it is disposable; none of it is user data.
/// </summary>
public sealed partial class StagingArea
{
    private readonly IFileSystem _fileSystem;

    public StagingArea(string root, IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        Root = root;
    }

    /// <summary>The staging root itself.</summary>
    public string Root { get; }

    /// <summary>The per-user default root, under the local application data folder.</summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AlneRio", "Staging");

    /// <summary>
    /// Whether the staging root lives on the volume identified by <paramref name="destinationVolumeKey"/>. False when
    /// that cannot be determined.
    /// </summary>
    public bool IsOnVolume(string destinationVolumeKey)
    {
        // Walk up to the nearest existing ancestor and ask *it* what volume it is: the root itself does not have to
        // exist yet, and whatever volume the first existing ancestor resolves to is the volume every directory
        // created underneath it will land on.
        string root;
        try
        {
            // Root may be relative, so it is resolved against the working directory first; a
            // malformed or over-long path cannot name any volume and answers false.
            root = PathRules.Normalize(Path.GetFullPath(Root));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        string? current = root;
        while (current is not null)
        {
            if (_fileSystem.Exists(current))
            {
                try
                {
                    // Canonicalize first, so a linked ancestor reports the volume it actually resolves to.
                    string canonical;
                    try
                    {
                        canonical = _fileSystem.CanonicalPath(current);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // An ancestor that cannot be canonicalized is still asked about its own
                        // volume rather than given up on.
                        canonical = current;
                    }

                    VolumeInfo volume = _fileSystem.VolumeInfo(canonical);
                    return string.Equals(volume.VolumeKey, destinationVolumeKey, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // The nearest existing ancestor cannot be asked, so the answer is the conservative one.
                    return false;
                }
            }

            // Becomes null past the filesystem root, which ends the walk.
            current = Path.GetDirectoryName(current);
        }

        // Nothing in the ancestor chain exists.
        return false;
    }

    /// <summary>Makes sure the staging root and the per-run directory exist, and returns the run's own directory.</summary>
    public string PrepareRunDirectory(string runTag)
    {
        // Collects every missing ancestor, deepest first, up to the first one that is already a
        // real directory.
        List<string> missing = [];
        string? current = PathRules.Normalize(Path.GetFullPath(Root));
        while (current is not null && !_fileSystem.IsRealDirectory(current))
        {
            missing.Add(current);
            current = Path.GetDirectoryName(current);
        }

        // Created outermost first, because each directory needs its parent to exist already.
        for (int index = missing.Count - 1; index >= 0; index--)
        {
            _fileSystem.CreateDirectory(missing[index]);
        }

        string runDirectory = Path.Join(Root, runTag);
        _fileSystem.CreateDirectory(runDirectory);
        return runDirectory;
    }

    /// <summary>
    /// Removes the staging directory of every run other than <paramref name="activeRunTag"/>'s own, whose contents are
    /// still in use. Returns 0 when the staging root cannot be listed.
    /// </summary>
    public int Sweep(string activeRunTag)
    {
        IReadOnlyList<FileSystemEntry> entries;
        try
        {
            // Only direct children are listed; each one is treated as a run's directory.
            entries = _fileSystem.Children(Root, RelativePath.Root);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return 0;
        }

        int removedCount = 0;
        foreach (FileSystemEntry entry in entries)
        {
            string name = entry.RelativePath.LastComponent;
            // Compared case-insensitively, so the active run's directory is kept even if the case
            // of its name differs.
            if (string.Equals(name, activeRunTag, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            removedCount += RemoveRunDirectory(Path.Join(Root, name));
        }

        return removedCount;
    }

    /// <summary>Removes every run's staging directory; done before a run stages anything.</summary>
    public int Sweep() => Sweep(activeRunTag: "");

    /// <summary>
    /// Removes a run's staging directory and everything in it, without following links. Best effort: what cannot be
    /// removed stays for the next sweep. Returns how many items were removed.
    /// </summary>
    public int RemoveRunDirectory(string runDirPath)
    {
        int removed = 0;
        try
        {
            // Only entries of kind Directory are recursed into; links and files are removed as
            // single items, so nothing outside the run directory is reached.
            foreach (FileSystemEntry entry in _fileSystem.Children(runDirPath, RelativePath.Root))
            {
                string path = Path.Join(runDirPath, entry.RelativePath.LastComponent);
                if (entry.Kind == EntryKind.Directory)
                {
                    // The recursive call catches its own failures, so one stuck subdirectory does
                    // not stop its siblings from being removed.
                    removed += RemoveRunDirectory(path);
                }
                else
                {
                    _fileSystem.RemoveItem(path);
                    removed++;
                }
            }

            // Removed last, once it should be empty. If anything inside remained, this throws, is
            // caught, and the count still reflects what was removed.
            _fileSystem.RemoveItem(runDirPath);
            removed++;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Left for the next sweep.
        }

        return removed;
    }
}
