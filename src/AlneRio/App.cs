/*
 * Starts the desktop app: the Fluent theme and the palette's brushes go into resources first, then
 * a classic desktop lifetime gets the main window over the default model.
 */
using AlneRio.Shell;
using AlneRio.Views;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace AlneRio;

/// <summary>The desktop application: the Fluent theme, the app's brushes, and the main window.</summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Foundation.Palette.AddTo(Resources);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Posting through Dispatcher.UIThread makes the model's error events run on the UI
            // thread, where the window adds its callouts.
            var window = new MainWindow(AppModel.CreateDefault(action => Dispatcher.UIThread.Post(action), embedded: true));
            desktop.MainWindow = window;
            Ui.Present(window);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
