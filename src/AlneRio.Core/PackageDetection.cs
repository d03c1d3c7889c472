using System.Runtime.CompilerServices;

namespace AlneRio.Core;

/// <summary>
/// A package of AlneRio files detected by one package manager's query tools.
/// </summary>
/// <param name="Format">
/// The package manager holding the files. <see cref="PackageFormat.RpmOpenSuse" />
/// denotes an RPM belonging to openSUSE, which is installed and removed with a
/// different tool even though its format is the same.
/// </param>
/// <param name="Name">The package's name.</param>
public sealed record InstalledPackage(PackageFormat Format, string Name);

/// <summary>
/// Inventory of the AlneRio package installed on the host, so the application
/// can remove or replace it when updating itself.
/// </summary>
/// <remarks>
/// Detection goes through each distribution's package database rather than by
/// filename. Ownership is established by asking the package manager which
/// package owns the executable.
/// </remarks>
public static class PackageDetection
{
    // MARK: - Querying installed packages

    /// <summary>
    /// The AlneRio package installed on the host, if any.
    /// </summary>
    /// <param name="package">The package's name; the executable lives under
    /// <c>/opt/<paramref name="package" />/</c>.</param>
    /// <param name="executable">
    /// The executable's path, or <c>null</c>; a path outside the package's
    /// installation directory yields no package.
    /// </param>
    /// <param name="osRelease">The contents of <c>/etc/os-release</c>, or <c>null</c>.</param>
    /// <param name="run">The command runner, injectable for tests.</param>
    public static InstalledPackage? Detect(
        string package,
        string? executable,
        string? osRelease,
        CommandRunner run)
    {
        // The trailing slash keeps a sibling such as /opt/<package>-beta/x from matching; the
        // comparison is ordinal, so case must match exactly.
        string directory = "/opt/" + package;
        if (executable is null || !executable.StartsWith(directory + "/", StringComparison.Ordinal))
        {
            return null;
        }

        // dpkg-query prints `<package>: <path>` per owning package; several packages
        // in a multi-architecture system can own one file, so match the name exactly.
        var (code, output) = run("dpkg-query", ["-S", executable]);
        // Only the text before the first colon is kept from each line, and Owners then splits it
        // on commas. A non-zero exit code counts as "not owned" whatever was printed.
        if (code == 0 && Owners(output.Split('\n').Select(static line => line.Split(':')[0])).Contains(package))
        {
            return new InstalledPackage(PackageFormat.Deb, package);
        }

        // One owner per line. openSUSE's package shares the RPM format but needs
        // zypper to install and remove, so both formats are candidates.
        (code, output) = run("rpm", ["-qf", "--queryformat", "%{NAME}\\n", executable]);
        // Managers are asked in a fixed order (dpkg, rpm, pacman), and the first that claims the
        // file decides the format. A tool that is absent makes Run return -1, so its check simply
        // fails.
        if (code == 0 && Owners(output.Split('\n')).Contains(package))
        {
            // A null os-release yields false here, so an owned RPM then counts as Fedora's.
            var format = IsOpenSuse(osRelease) ? PackageFormat.RpmOpenSuse : PackageFormat.RpmFedora;
            return new InstalledPackage(format, package);
        }

        (code, output) = run("pacman", ["-Qqo", executable]);
        if (code == 0 && Owners(output.Split('\n')).Contains(package))
        {
            return new InstalledPackage(PackageFormat.Arch, package);
        }

        // Also reached when a tool runs but names only other packages.
        return null;
    }

    /// <summary>
    /// The owner names in package manager output: one or more per line, several
    /// on one line separated by commas.
    /// </summary>
    private static HashSet<string> Owners(IEnumerable<string> names)
    {
        // Blank lines, including the one after the final newline, become empty names and are
        // dropped. Matching is ordinal, so it is case-sensitive.
        return names
            .SelectMany(static name => name.Split(','))
            .Select(static name => name.Trim())
            .Where(static name => name.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether <c>/etc/os-release</c> identifies an openSUSE (or SLE) distribution.
    /// </summary>
    public static bool IsOpenSuse(string? osRelease)
    {
        // Distributions derived from openSUSE list their parent in ID_LIKE, so both
        // keys are consulted, every word of their value counted.
        foreach (var line in (osRelease ?? "").Split('\n'))
        {
            // Lines without '=', such as blank lines, are skipped.
            int separator = line.IndexOf('=');
            if (separator < 0)
            {
                continue;
            }

            string key = line[..separator].Trim();
            // Quotes are trimmed only at the ends of the value, and the words are
            // substring-matched. ID_LIKE="suse opensuse" gives the words suse and opensuse, and
            // either one matches.
            if (key is "ID" or "ID_LIKE" &&
                line[(separator + 1)..].Trim().Trim('"', '\'')
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(static id => id.Contains("suse", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    // MARK: - Command construction

    /// <summary>
    /// The elevated command installing the package at <paramref name="path" />:
    /// the package manager's own file installer, run through the elevation helper,
    /// or <c>null</c> when either program is not found.
    /// </summary>
    public static (string Program, string[] Arguments)? InstallCommand(
        PackageFormat format,
        string path,
        string elevate,
        Func<string, string?> which)
    {
        // Arch and any other format fall to the pacman arm.
        var (program, arguments) = format switch
        {
            PackageFormat.Deb => ("apt", new[] { "install", "-y", path }),
            PackageFormat.RpmFedora => ("dnf", new[] { "install", "-y", path }),
            // Downloaded RPMs may not be signed with a key known to zypper.
            PackageFormat.RpmOpenSuse =>
                ("zypper", new[] { "--non-interactive", "install", "--allow-unsigned-rpm", path }),
            _ => ("pacman", new[] { "-U", "--noconfirm", path })
        };

        // Both programs must resolve to full paths. Example: Deb with elevate "pkexec" and path
        // /tmp/a.deb gives ("/usr/bin/pkexec", ["/usr/bin/apt", "install", "-y", "/tmp/a.deb"])
        // when both are found there.
        string? helper = which(elevate);
        string? manager = which(program);
        if (helper is null || manager is null)
        {
            return null;
        }

        return (helper, [manager, .. arguments]);
    }

    // MARK: - Host probing

    /// <summary>
    /// The full path of a program under the standard system directories;
    /// <c>PATH</c> is not consulted, as it may hold a user's own earlier entries.
    /// </summary>
    public static string? Which(string program)
    {
        // Searched in this order, and the first existing file wins. An absolute program path
        // passes through Path.Combine unchanged.
        string[] locations = ["/usr/bin", "/bin", "/usr/sbin", "/sbin", "/run/wrappers/bin"];
        foreach (string location in locations)
        {
            string candidate = Path.Combine(location, program);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs a program and captures its output, or <c>(-1, "")</c> on a failure to
    /// start or a timeout (a hang is treated as a negative result rather than
    /// holding the app up).
    /// </summary>
    public static (int Code, string Output) Run(string program, IReadOnlyList<string> arguments)
    {
        // Only programs found by Which can run; an unresolved name returns the same (-1, "") as a
        // failed start.
        string? path = Which(program);
        if (path is null)
        {
            return (-1, "");
        }

        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(path)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (string argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }

            // The output is parsed, so it must be the tool's untranslated output
            // whatever the system locale.
            info.Environment["LC_ALL"] = "C";
            using var process = System.Diagnostics.Process.Start(info)!;
            // Both pipes are drained concurrently with WaitForExit, as a full unread
            // pipe would deadlock.
            var output = process.StandardOutput.ReadToEndAsync();
            // Standard error is read only so its pipe cannot fill; its text is discarded.
            process.StandardError.ReadToEndAsync();
            // Waits at most 10 seconds.
            if (!process.WaitForExit(10_000))
            {
                try
                {
                    // Kill can throw if the process has just exited; the query fails either way.
                    process.Kill();
                }
                #pragma warning disable ERP022 // best-effort cleanup; query returns no result
                catch
                #pragma warning restore ERP022
                {
                }

                return (-1, "");
            }

            // Result blocks until the reader reaches end of stream.
            return (process.ExitCode, output.Result);
        }
        #pragma warning disable ERP022 // queries degrade to "no result"
        catch (Exception)
        #pragma warning restore ERP022
        {
            return (-1, "");
        }
    }

    /// <summary>
    /// The kernel version reported by the runtime, or 0.0 when it reports none.
    /// </summary>
    public static Version KernelVersion()
    {
        Version version = Environment.OSVersion.Version;
        // A Major of 0 or less is reported as 0.0, so callers compare against a single "unknown"
        // value.
        return version.Major > 0 ? version : new Version(0, 0);
    }
}
