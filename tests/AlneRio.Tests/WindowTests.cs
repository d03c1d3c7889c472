using AlneRio.Core.Domain;
using AlneRio.Core.Logging;
using AlneRio.Core.Persistence;
using AlneRio.Shell;
using AlneRio.Tests;
using AlneRio.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(WindowTests))]

namespace AlneRio.Tests;

public sealed class WindowTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-window-").FullName;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private MainWindow Window(params string[] names)
    {
        var profiles = names.Select(name => new SyncProfile
        {
            Name = name,
            SourcePath = Directory.CreateDirectory(Path.Join(_root, name)).FullName,
            DestinationPath = Directory.CreateDirectory(Path.Join(_root, name + "-backup")).FullName,
        }).ToList();
        foreach (var profile in profiles) File.WriteAllText(Path.Join(profile.SourcePath, "a.txt"), "alpha");
        var store = new JsonProfileStore(Path.Join(_root, "profiles.json"));
        store.Save(profiles);
        var model = new AppModel(action => Dispatcher.UIThread.Post(action), embedded: true, store, new RunLogStore(Path.Join(_root, "logs")), stagingRoot: "");
        var window = new MainWindow(model);
        window.Show();
        return window;
    }

    private static IEnumerable<string?> Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text);

    [AvaloniaFact]
    public void TheWindowListsEachProfile()
    {
        var window = Window("Photos", "Notes");

        Assert.Contains("Photos", Texts(window));
        Assert.Contains("Notes", Texts(window));
    }

    [AvaloniaFact]
    public async Task SyncRunsTheProfileAndShowsTheHeadline()
    {
        var window = Window("Photos");
        var sync = window.GetVisualDescendants().OfType<Button>().Single();

        sync.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var waited = 0; waited < 200 && !Texts(window).Contains("Copied 1 file (5 bytes)."); waited++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Contains("Copied 1 file (5 bytes).", Texts(window));
        Assert.True(File.Exists(Path.Join(_root, "Photos-backup", "a.txt")));
    }
}
