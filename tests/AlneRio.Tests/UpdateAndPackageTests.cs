/*
 * Tests the update checker, the downloader, the update record, the announcement rules and package
 * detection. UpdateSite is shared across the class as an xUnit class fixture and runs Python's
 * static HTTP server over a temporary folder. Publish writes a signed release and its manifest
 * into that folder, Check builds an UpdateChecker pointed at it, and the downloader then fetches
 * and verifies the package. Because every test shares one site, each publishes under its own
 * platform name. Package detection tests mostly use fake command runners and lookup functions; one
 * installs a real Debian package when run as root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using AlneRio.Core;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace AlneRio.Tests;

/// <summary>A folder laid out like the update site, served by python's static file server on 127.0.0.1.</summary>
public sealed class UpdateSite : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("alnerio-site-").FullName;
    public Uri Origin { get; }
    private readonly Process _server;

    public UpdateSite()
    {
        // A free loopback port is picked first and handed to the server on its command line.
        Origin = new Uri($"http://127.0.0.1:{UpdateAndPackageTests.FreePort()}");
        var info = new ProcessStartInfo("python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-m", "http.server", "--bind", "127.0.0.1", Origin.Port.ToString(), "--directory", Root })
            info.ArgumentList.Add(argument);
        _server = Process.Start(info)!;
        // Standard error is read asynchronously and discarded, so the server's log output cannot
        // fill the pipe and stall the server.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls every 50 ms until the root answers 200. Connection failures surface from .Result
        // as AggregateException and are swallowed only during the first 10 seconds; after that
        // they propagate and the fixture fails to start.
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            try { if (http.GetAsync(Origin).Result.StatusCode == HttpStatusCode.OK) break; }
            catch (AggregateException) when (wait.Elapsed < TimeSpan.FromSeconds(10)) { }
        }
    }

    public void Dispose()
    {
        // Killing the whole process tree stops the server before its folder is deleted.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}

public sealed class UpdateAndPackageTests(UpdateSite site) : IClassFixture<UpdateSite>, IDisposable
{
    /// <summary>
    /// One signing key for the whole class; the downloader is given its public half, so a package
    /// signed with any other key must be rejected.
    /// </summary>
    private static readonly byte[] PrivateKey = NewPrivateKey();
    /// <summary>
    /// The manifest's length, hash and signature are always computed from these bytes, whatever
    /// Publish actually serves.
    /// </summary>
    private static readonly byte[] Package = "pretend deb package"u8.ToArray();
    private readonly string _folder = Directory.CreateTempSubdirectory("alnerio-update-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back and released; tests
    /// also use it to get addresses where nothing listens.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static byte[] NewPrivateKey()
    {
        // Sized from BouncyCastle's Ed25519 constants and filled from its secure random source.
        var key = new byte[Ed25519.SecretKeySize];
        Ed25519.GeneratePrivateKey(new Org.BouncyCastle.Security.SecureRandom(), key);
        return key;
    }

    private static byte[] PublicKey(byte[] privateKey)
    {
        var key = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(privateKey, 0, key, 0);
        return key;
    }

    private static string Signature(byte[] data, byte[] privateKey)
    {
        var signature = new byte[Ed25519.SignatureSize];
        // Signs the whole buffer; the base64 text goes into the manifest's ed_signature field.
        Ed25519.Sign(privateKey, 0, data, 0, data.Length, signature, 0);
        return Convert.ToBase64String(signature);
    }

    /// <summary>Publishes release 2.0.0-1 for the platform: the package file and its manifest at the given addresses.</summary>
    private void Publish(string platform, byte[] served, string? signature = null, string minimumOs = "3.0",
        bool platformAddress = true, string? fileOrigin = null)
    {
        // The package path sits in a folder per platform, so tests publishing different platforms
        // never overwrite each other's files.
        var file = $"/files/{platform}/alnerio_2.0.0-1_arm64.deb";
        Directory.CreateDirectory(Path.GetDirectoryName(site.Root + file)!);
        File.WriteAllBytes(site.Root + file, served);
        // fileOrigin lets the package, download and notes addresses point at another server while
        // the manifest stays on this one.
        var origin = (fileOrigin ?? site.Origin.ToString()).TrimEnd('/');
        // In this $$ raw string, single braces are JSON and doubled braces are interpolations.
        var json = $$"""
            {"version": "2.0.0", "package_release": 1, "minimum_os": "{{minimumOs}}", "critical": false,
             "download": "{{origin}}/download", "notes": "{{origin}}/whats-new",
             "files": [{"format": "deb", "file": "{{origin}}{{file}}", "length": {{Package.Length}},
                        "sha256": "{{Convert.ToHexStringLower(SHA256.HashData(Package))}}",
                        "ed_signature": "{{signature ?? Signature(Package, PrivateKey)}}"}]}
            """;
        // The platform address is the one the checker finds first; the .json file is the fallback
        // location.
        var at = platformAddress ? $"/api/v1/updates/{platform}" : $"/updates/{platform}.json";
        Directory.CreateDirectory(Path.GetDirectoryName(site.Root + at)!);
        File.WriteAllText(site.Root + at, json);
    }

    /// <summary>
    /// ServerAddress and Address give the two manifest locations for the platform; the kernel
    /// defaults to 6.1, to be compared with minimum_os.
    /// </summary>
    private static Task<UpdateCheck> Check(Uri origin, string platform, string current, string kernel = "6.1")
        => new UpdateChecker(new HttpClient(), UpdateManifest.ServerAddress(platform, origin),
            UpdateManifest.Address(platform, origin), origin).CheckAsync(Version.Parse(current), Version.Parse(kernel));

    [Fact]
    public async Task CheckFindsNewReleaseAndDownloadsItsSignedPackage()
    {
        Publish("linux", Package);

        var check = await Check(site.Origin, "linux", "1.9.0");
        Assert.Equal(UpdateStatus.Available, check.Status);
        // Version 2.0.0 with package_release 1 becomes the four-part version 2.0.0.1.
        Assert.Equal(new Version(2, 0, 0, 1), check.Update!.Version);
        // The notes address comes back resolved against the site origin.
        Assert.Equal(new Uri(site.Origin, "/whats-new"), check.Update.Notes);
        // The download is verified against the public half of the class's signing key and saved
        // under the file name from the manifest.
        var path = await new UpdateDownloader(new HttpClient(), PublicKey(PrivateKey))
            .DownloadAsync(check.Update.PackageFor(PackageFormat.Deb)!, _folder);

        Assert.Equal(Path.Join(_folder, "alnerio_2.0.0-1_arm64.deb"), path);
        Assert.Equal(Package, File.ReadAllBytes(path));
    }

    [Theory]
    [InlineData("2.0.0.1", "3.0")] // the release is the installed one
    [InlineData("1.9.0", "7.0")]   // the release needs a newer kernel
    public async Task CheckIsUpToDateWhenReleaseIsNotForThisMachine(string current, string minimumOs)
    {
        // Both cases share the platform "same", and each republishes it with its own minimum_os.
        Publish("same", Package, minimumOs: minimumOs);
        Assert.Equal(UpdateStatus.UpToDate, (await Check(site.Origin, "same", current)).Status);
    }

    [Fact]
    public async Task CheckFallsBackToPublishedFileWhenPlatformAddressIsMissing()
    {
        // Only /updates/fallback.json exists, so the check must find the release through the
        // fallback address.
        Publish("fallback", Package, platformAddress: false);
        Assert.Equal(UpdateStatus.Available, (await Check(site.Origin, "fallback", "1.9.0")).Status);
    }

    [Fact]
    public async Task CheckIsOfflineWhenServerIsGone()
    {
        // A freshly freed port with no listener, so the connection fails and the check reports
        // Offline instead of throwing.
        var gone = new Uri($"http://127.0.0.1:{FreePort()}");
        Assert.Equal(UpdateStatus.Offline, (await Check(gone, "linux", "1.9.0")).Status);
    }

    [Fact]
    public async Task PackageOnAnotherServerIsNotOffered()
    {
        // The package URL names a different loopback port, so the test expects the checker to drop
        // that package while still reporting the release.
        Publish("elsewhere", Package, fileOrigin: $"http://127.0.0.1:{FreePort()}");
        var check = await Check(site.Origin, "elsewhere", "1.9.0");
        Assert.Empty(check.Update!.Packages);
    }

    [Theory]
    [InlineData("bytes")]
    [InlineData("length")]
    [InlineData("key")]
    public async Task DownloadRefusesPackageThatDoesNotMatchItsSignature(string fault)
    {
        // Traced: "bytes" keeps 19 bytes but changes case, "length" adds one byte for 20, and
        // "key" serves the right bytes with a signature from another key.
        var served = fault switch
        {
            "bytes" => "pretend DEB package"u8.ToArray(),
            "length" => "pretend deb package!"u8.ToArray(),
            _ => Package,
        };
        // The manifest always describes the original Package, so each case fails verification.
        Publish("bad-" + fault, served, fault == "key" ? Signature(Package, NewPrivateKey()) : null);
        var check = await Check(site.Origin, "bad-" + fault, "1.9.0");

        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateDownloader(new HttpClient(), PublicKey(PrivateKey))
            .DownloadAsync(check.Update!.PackageFor(PackageFormat.Deb)!, _folder));
        // A refused download leaves no file, partial or whole, in the target folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_folder));
    }

    [Fact]
    public void ReleaseIsAnnouncedOnceAcrossRestarts()
    {
        var path = Path.Join(_folder, "state", "update.json");
        var now = DateTimeOffset.UtcNow;
        // The state file does not exist yet; the test expects a fresh record with nothing
        // announced, so 2.0.0 is announced.
        var record = UpdateRecord.Load(path);
        Assert.True(UpdateAnnouncement.ShouldAnnounce("2.0.0", false, record.AnnouncedVersion, null, true, now));

        record.AnnouncedVersion = "2.0.0";
        record.LastCheck = now;
        record.Save(path);
        // A save and reload stands in for a restart.
        var loaded = UpdateRecord.Load(path);

        Assert.Equal(now, loaded.LastCheck);
        // After the reload, the same version stays quiet while a newer one is announced.
        Assert.False(UpdateAnnouncement.ShouldAnnounce("2.0.0", false, loaded.AnnouncedVersion, null, true, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("2.1.0", false, loaded.AnnouncedVersion, null, true, now));
    }

    [Theory]
    [InlineData("2.0.0", false, 1, false)]
    [InlineData("2.0.0", false, 4, true)]
    [InlineData("2.0.0", true, 1, true)]
    [InlineData("1.9.0", false, 1, true)]
    public void CriticalReleaseIsRemindedAfterLaunchAndEveryFourHours(string alerted, bool firstCheck, int hours, bool expected)
    {
        var now = DateTimeOffset.UtcNow;
        // Every case has a critical 2.0.0 already recorded as announced; only the last alert's
        // version and age and the first-check flag vary. Traced: an alert for 2.0.0 an hour ago on
        // a later check stays quiet, one four hours ago reminds, the first check after launch
        // reminds, and an alert for 1.9.0 does not count.
        Assert.Equal(expected, UpdateAnnouncement.ShouldAnnounce("2.0.0", true, "2.0.0", (alerted, now.AddHours(-hours)), firstCheck, now));
    }

    [Fact]
    public void UnreadableRecordCountsAsNeverChecked()
    {
        var path = Path.Join(_folder, "update.json");
        File.WriteAllText(path, "{ not json");
        // Malformed JSON is read as a record with no last check rather than as an error.
        Assert.Null(UpdateRecord.Load(path).LastCheck);
    }

    private static void Shell(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error drains in the background while standard output is read to the end, so
        // neither pipe can fill and block the child.
        process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void InstalledDebPackageIsDetectedThroughDpkg()
    {
        // Needs root and dpkg-deb; anywhere else the test returns early and passes without
        // checking anything.
        if (Environment.UserName != "root" || PackageDetection.Which("dpkg-deb") is null)
            return;
        // A random package name avoids clashing with anything already installed.
        var name = "alnerio-test-" + Guid.NewGuid().ToString("N")[..12];
        var executable = $"/opt/{name}/{name}";
        var tree = Path.Join(_folder, "deb");
        Directory.CreateDirectory(Path.Join(tree, "DEBIAN"));
        Directory.CreateDirectory(Path.Join(tree, "opt", name));
        File.WriteAllText(Path.Join(tree, "DEBIAN", "control"),
            $"Package: {name}\nVersion: 1.0\nArchitecture: all\nMaintainer: Test <test@example.invalid>\nDescription: test\n");
        File.WriteAllText(Path.Join(tree, executable), "#!/bin/sh\n");
        // --root-owner-group makes the packaged files owned by root without needing fakeroot.
        Shell("dpkg-deb", "--build", "--root-owner-group", tree, Path.Join(_folder, "test.deb"));
        Shell("dpkg", "-i", Path.Join(_folder, "test.deb"));
        try
        {
            var osRelease = File.ReadAllText("/etc/os-release");
            // Detection runs the real package tools: the executable installed by the package maps
            // back to its name, while /usr/bin/env, not in that package, gives null.
            Assert.Equal(new InstalledPackage(PackageFormat.Deb, name),
                PackageDetection.Detect(name, executable, osRelease, PackageDetection.Run));
            Assert.Null(PackageDetection.Detect(name, "/usr/bin/env", osRelease, PackageDetection.Run));
        }
        finally
        {
            // Removing the package in finally cleans up the host even when an assertion fails.
            Shell("dpkg", "-r", name);
        }
    }

    [Theory]
    [InlineData("dpkg-query", "alnerio:arm64: /opt/alnerio/alnerio", "", PackageFormat.Deb)]
    [InlineData("dpkg-query", "other, alnerio: /opt/alnerio/alnerio", "", PackageFormat.Deb)]
    [InlineData("dpkg-query", "alnerio-beta: /opt/alnerio/alnerio", "", null)]
    [InlineData("rpm", "alnerio\n", "ID=\"opensuse-tumbleweed\"\nID_LIKE=\"opensuse suse\"", PackageFormat.RpmOpenSuse)]
    [InlineData("rpm", "alnerio\n", "ID=fedora", PackageFormat.RpmFedora)]
    [InlineData("pacman", "alnerio\n", "ID=arch", PackageFormat.Arch)]
    public void OwnerIsReadFromEachPackageManager(string tool, string output, string osRelease, PackageFormat? expected)
    {
        // The fake runner answers only the tool under test and exits with 1 and no output for any
        // other program.
        CommandRunner run = (program, _) => program == tool ? (0, output) : (1, "");
        // By the rows: dpkg-query lines may carry an architecture suffix or list several packages,
        // but alnerio-beta must not match alnerio; for rpm, the os-release ID or ID_LIKE chooses
        // between the openSUSE and Fedora formats.
        Assert.Equal(expected, PackageDetection.Detect("alnerio", "/opt/alnerio/alnerio", osRelease, run)?.Format);
    }

    [Fact]
    public void InstallCommandRunsAptThroughTheElevationHelper()
    {
        // Every program except "missing" resolves under /usr/bin.
        Func<string, string?> which = program => program == "missing" ? null : "/usr/bin/" + program;
        var (program, arguments) = PackageDetection.InstallCommand(PackageFormat.Deb, "/tmp/a.deb", "pkexec", which)!.Value;

        // Both the elevation helper and apt come back as full resolved paths, and apt installs the
        // package non-interactively.
        Assert.Equal("/usr/bin/pkexec", program);
        Assert.Equal(["/usr/bin/apt", "install", "-y", "/tmp/a.deb"], arguments);
        // An elevation helper that cannot be found yields no command.
        Assert.Null(PackageDetection.InstallCommand(PackageFormat.Deb, "/tmp/a.deb", "missing", which));
    }

    [Fact]
    public void HostIsProbedForProgramsAndKernel()
    {
        Assert.True(File.Exists(PackageDetection.Which("sh")));
        Assert.Null(PackageDetection.Which("alnerio-no-such-program"));
        // Traced: a release such as 6.1.0-18-amd64 keeps 6.1.0 before the first hyphen, which must
        // equal Major.Minor.Build of the parsed kernel version.
        var release = File.ReadAllText("/proc/sys/kernel/osrelease").Split('-')[0];
        var kernel = PackageDetection.KernelVersion();
        Assert.Equal(release, $"{kernel.Major}.{kernel.Minor}.{kernel.Build}");
    }
}
