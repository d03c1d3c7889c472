using AlneRio.Resources;
using AlneRio.Shell;
using Avalonia;

namespace AlneRio;

public static class Program
{
    /// <summary>
    /// No arguments: the desktop window. <c>--run &lt;profile-id&gt; [--connected]</c>: the unattended run of that
    /// profile if it is due, with its exit code. Anything else: the usage line, exit code 2.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 0)
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        // The id must parse as a Guid, and only "--connected" may follow it. Any other trailing
        // argument falls through to the usage line.
        if (args is ["--run", var id, .. var rest] && Guid.TryParse(id, out var profileId) && rest is [] or ["--connected"])
            return HeadlessRun.Run(profileId, connected: rest.Length == 1);

        Console.Error.WriteLine(Strings.Usage);
        return 2;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
