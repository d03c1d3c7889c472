using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Persistence;
using AlneRio.Core.Planning;
using AlneRio.Resources;
using AlneRio.Shell;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AlneRio.Views;

/// <summary>
/// The main window: the saved profiles, each with a Sync button that runs it through the model as the
/// unattended run does; the model's errors and each run's outcome show as callouts above them. A run held back by
/// the safety gate's concerns alone can be confirmed in its callout.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AppModel _model;
    private readonly StackPanel _messages = new() { Spacing = 8, Margin = new(0, 0, 0, 12) };
    private readonly StackPanel _profiles = new() { Spacing = 12 };

    public MainWindow(AppModel model)
    {
        _model = model;
        Title = Strings.Window_Title;
        Width = 900;
        Height = 640;
        Ui.Prepare(this);
        // Subscribed before LoadProfiles so that a load error appears as a callout.
        model.ErrorRaised += (title, message) => Show(Ui.Callout(Ui.CalloutStyle.Danger, title, message));
        model.LoadProfiles();
        Content = Ui.Page(Strings.Window_Profiles, _messages, _profiles);
        ShowProfiles();
    }

    /// <summary>
    /// The newest callout goes on top.
    /// </summary>
    private void Show(Control callout) => _messages.Children.Insert(0, callout);

    private void ShowProfiles()
    {
        // The cards are rebuilt from scratch, so each one shows the profile's latest outcome
        // glyph.
        _profiles.Children.Clear();
        if (_model.Profiles.Count == 0)
            _profiles.Children.Add(Ui.Secondary(string.Format(Strings.Window_NoProfiles, new JsonProfileStore().FilePath)));
        foreach (var profile in _model.Profiles)
            _profiles.Children.Add(Card(profile));
    }

    private Border Card(SyncProfile profile)
    {
        // Declared first so the click handler can capture the button and disable it.
        Button? sync = null;
        sync = Ui.Button(Strings.Window_Sync, async () => await SyncAsync(profile, sync!), Ui.GlyphSync, accent: true);
        var name = Ui.Title(profile.Name, 16);
        name.VerticalAlignment = VerticalAlignment.Center;
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        heading.Children.Add(Ui.StatusGlyph(profile.LastResult, 16));
        heading.Children.Add(name);
        heading.Children.Add(Ui.ModeBadge(profile.Mode));
        var top = new DockPanel();
        // Docked right and added before the heading, so the heading fills the remaining width.
        DockPanel.SetDock(sync, Dock.Right);
        top.Children.Add(sync);
        top.Children.Add(heading);
        return Ui.Card(Ui.WideRow(top), PathRow(Strings.Window_Source, profile.SourcePath), PathRow(Strings.Window_Destination, profile.DestinationPath));
    }

    private static Control PathRow(string label, string path)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
        var text = Ui.PathText(path);
        Grid.SetColumn(text, 1);
        row.Children.Add(Ui.Secondary(label, top: 0));
        row.Children.Add(text);
        return Ui.WideRow(row);
    }

    private async Task SyncAsync(SyncProfile profile, Button sync, SyncCoordinator.Confirmation? confirmation = null)
    {
        // This is never re-enabled here; ShowProfiles replaces the card with a new, enabled
        // button.
        sync.IsEnabled = false;
        var outcome = await _model.RunAsync(profile, confirmation);
        Show(outcome switch
        {
            AppModel.ScheduledRunOutcome.Finished finished => Ui.Callout(finished.Outcome switch
            {
                SyncRunOutcome.Success => Ui.CalloutStyle.Success,
                SyncRunOutcome.CompletedWithWarnings => Ui.CalloutStyle.Warning,
                _ => Ui.CalloutStyle.Danger,
            }, profile.Name, finished.Headline),
            AppModel.ScheduledRunOutcome.Blocked blocked => Held(profile, blocked),
            AppModel.ScheduledRunOutcome.Failed failed => Ui.Callout(Ui.CalloutStyle.Danger, profile.Name, failed.Message),
            _ => throw new InvalidOperationException(),
        });
        ShowProfiles();
    }

    /// <summary>
    /// The gate's reasons; when concerns alone hold the run back, a box for the typed phrase where the decision asks
    /// for it and a button that runs the profile again with the concerns shown here acknowledged.
    /// </summary>
    private Control Held(SyncProfile profile, AppModel.ScheduledRunOutcome.Blocked blocked)
    {
        var callout = Ui.Callout(Ui.CalloutStyle.Warning, string.Format(Strings.Window_Blocked, profile.Name), [.. blocked.Reasons]);
        // A blocked decision shows its reasons only, with no way to confirm.
        if (blocked.Decision.IsBlocked)
            return callout;
        // Acknowledges exactly the concerns shown now, by id; concerns raised on a later run are
        // not covered.
        var concerns = blocked.Decision.Concerns.Select(concern => concern.Id).ToHashSet();
        var phrase = new TextBox { Width = 240, Watermark = string.Format(Strings.Window_TypePhrase, SafetyGate.TypedConfirmationPhrase) };
        Button? confirm = null;
        // phrase.Text is read when the button is clicked, not when it is built.
        confirm = Ui.Button(Strings.Window_Confirm, async () => await SyncAsync(profile, confirm!, new(concerns, phrase.Text)), Ui.GlyphArchive);
        // The phrase box appears only when the decision requires typed confirmation.
        var row = Ui.Buttons(blocked.Decision.RequiresTypedConfirmation ? [phrase, confirm] : [confirm]);
        return new StackPanel { Spacing = 8, Children = { callout, row } };
    }
}
