/*
 * Headless Avalonia UI tests that build a real MainWindow over temporary profile folders and drive
 * it by raising click events and setting text box text. The Window helper seeds each profile's
 * source folder and saves the profiles to a JSON store before the window opens. Until polls while
 * pumping the dispatcher, so results posted from the model reach the visual tree before the
 * assertions run.
 */
using AlneRio.Core.Domain;
using AlneRio.Core.Logging;
using AlneRio.Core.Persistence;
using AlneRio.Core.Planning;
using AlneRio.Resources;
using AlneRio.Shell;
using AlneRio.Tests;
using AlneRio.Views;
using Avalonia;
using Avalonia.Automation;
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
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp root, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-window-").FullName;

    /// <summary>
    /// The assembly-level AvaloniaTestApplication attribute points at this class, and the headless
    /// runner builds the app through this static method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private MainWindow Window(SyncMode mode, params string[] names)
    {
        var profiles = names.Select(name => new SyncProfile
        {
            Name = name,
            Mode = mode,
            SourcePath = Directory.CreateDirectory(Path.Join(_root, name)).FullName,
            DestinationPath = Directory.CreateDirectory(Path.Join(_root, name + "-backup")).FullName,
        }).ToList();
        // The five-byte "alpha" file is what the sync headline reports as "Copied 1 file (5
        // bytes).".
        foreach (var profile in profiles) File.WriteAllText(Path.Join(profile.SourcePath, "a.txt"), "alpha");
        var store = new JsonProfileStore(Path.Join(_root, "profiles.json"));
        store.Save(profiles);
        // Model callbacks are posted to the UI dispatcher, so their effects appear only once Until
        // calls RunJobs.
        var model = new AppModel(action => Dispatcher.UIThread.Post(action), embedded: true, store, new RunLogStore(Path.Join(_root, "logs")), stagingRoot: "");
        var window = new MainWindow(model);
        window.Show();
        return window;
    }

    private static IEnumerable<string?> Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text);

    private static async Task Until(Func<bool> done)
    {
        // The wait is capped at 200 × 50 ms, about 10 seconds, and ends silently on timeout; the
        // asserts that follow report the failure.
        for (var waited = 0; waited < 200 && !done(); waited++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>The newest callout's phrase box is typed into and its confirm button clicked.</summary>
    private static void Confirm(Window window, string phrase)
    {
        // This targets the first TextBox in visual order, so it relies on where the callouts sit
        // in the tree.
        window.GetVisualDescendants().OfType<TextBox>().First().Text = phrase;
        window.GetVisualDescendants().OfType<Button>().First(button => AutomationProperties.GetName(button) == Strings.Window_Confirm)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public void TheWindowListsEachProfile()
    {
        var window = Window(SyncMode.Update, "Photos", "Notes");

        Assert.Contains("Photos", Texts(window));
        Assert.Contains("Notes", Texts(window));
    }

    [AvaloniaFact]
    public async Task SyncRunsTheProfileAndShowsTheHeadline()
    {
        var window = Window(SyncMode.Update, "Photos");
        // A single-profile window must contain exactly one button, its sync button.
        var sync = window.GetVisualDescendants().OfType<Button>().Single();

        sync.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => Texts(window).Contains("Copied 1 file (5 bytes)."));

        Assert.Contains("Copied 1 file (5 bytes).", Texts(window));
        Assert.True(File.Exists(Path.Join(_root, "Photos-backup", "a.txt")));
    }

    [AvaloniaFact]
    public async Task AHeldBackMirrorRunsOnceItsConcernsAreConfirmedWithThePhrase()
    {
        var window = Window(SyncMode.Mirror, "Notes");
        var destination = Path.Join(_root, "Notes-backup");
        File.WriteAllText(Path.Join(destination, "old.txt"), "old");
        TextBox[] PhraseBoxes() => [.. window.GetVisualDescendants().OfType<TextBox>()];

        window.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => PhraseBoxes().Length == 1);
        // This phrase is not the confirmation phrase, so the run stays held back: a second phrase
        // box appears and old.txt survives.
        Confirm(window, "archive it");
        await Until(() => PhraseBoxes().Length == 2);

        Assert.Equal(2, PhraseBoxes().Length);
        Assert.True(File.Exists(Path.Join(destination, "old.txt")));

        // Only the exact SafetyGate phrase releases the mirror.
        Confirm(window, SafetyGate.TypedConfirmationPhrase);
        await Until(() => !File.Exists(Path.Join(destination, "old.txt")));

        // The mirror moves the extra destination file under .AlneRio-Archive instead of deleting
        // it.
        var archived = Assert.Single(Directory.GetFiles(Path.Join(destination, ".AlneRio-Archive"), "old.txt", SearchOption.AllDirectories));
        Assert.Equal("old", File.ReadAllText(archived));
        Assert.Equal("alpha", File.ReadAllText(Path.Join(destination, "a.txt")));
        await Until(() => Texts(window).Any(text => text?.StartsWith("Completed with") == true));
        Assert.Contains(Texts(window), text => text?.StartsWith("Completed with") == true);
        // Reading through a fresh store checks that the run id was written to profiles.json, not
        // just held in memory.
        Assert.NotNull(Assert.Single(new JsonProfileStore(Path.Join(_root, "profiles.json")).LoadAll()).LastRunId);
    }
}
