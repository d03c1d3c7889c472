namespace AlneRio.Core;

/// <summary>The Linux package formats AlneRio is shipped in.</summary>
public enum PackageFormat
{
    Deb,
    RpmFedora,
    RpmOpenSuse,
    Arch,
}

public static class PackageFormats
{
    /// <summary>
    /// Lower-case name as the command line spells it ("deb", "rpm-fedora", "rpm-opensuse" or "arch").
    /// </summary>
    public static string Name(PackageFormat format)
    {
        // Any value other than the first three, including an undefined cast, is named "arch".
        return format switch
        {
            PackageFormat.Deb => "deb",
            PackageFormat.RpmFedora => "rpm-fedora",
            PackageFormat.RpmOpenSuse => "rpm-opensuse",
            _ => "arch",
        };
    }

    public static PackageFormat? Parse(string name)
    {
        // Exact, case-sensitive match on the names Name returns. Anything else, such as "Deb",
        // gives null.
        return name switch
        {
            "deb" => PackageFormat.Deb,
            "rpm-fedora" => PackageFormat.RpmFedora,
            "rpm-opensuse" => PackageFormat.RpmOpenSuse,
            "arch" => PackageFormat.Arch,
            _ => null,
        };
    }

    /// <summary>
    /// Archive file extension.
    /// </summary>
    public static string Extension(PackageFormat format)
    {
        // Both RPM flavours share one extension. Arch packages use a two-part zstd tarball suffix.
        return format switch
        {
            PackageFormat.Deb => ".deb",
            PackageFormat.Arch => ".pkg.tar.zst",
            _ => ".rpm",
        };
    }
}

/// <summary>Runs a program with arguments and returns its exit code and standard output.</summary>
public delegate (int Code, string Output) CommandRunner(string program, IReadOnlyList<string> arguments);

/// <summary>What an update check found.</summary>
public enum UpdateStatus
{
    UpToDate,
    Available,
    Offline,
    Failed,
}
