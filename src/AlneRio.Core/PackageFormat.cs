namespace AlneRio.Core;

/// <summary>The Linux package formats AlneRio is shipped in.</summary>
public enum PackageFormat
{
    Deb,
    RpmFedora,
    RpmOpenSuse,
    Arch,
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
