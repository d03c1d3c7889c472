/*
 * Builds the app's Avalonia controls in code. Static factories return configured pages, cards,
 * rows, buttons, choice lists, callouts, metrics and badges, which screens nest inside one
 * another. Colours come from Foundation.Palette.Brush with theme resource keys rather than fixed
 * brushes, and icons are text glyphs drawn in the Foundation.Icons fonts. Prepare installs shared
 * styles into Application.Current once, behind a static flag; nav items and "table" lists only get
 * that look after Prepare has run. Most factories also set an AutomationProperties name so screen
 * readers have a label to announce.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace AlneRio.Views;

/// <summary>
/// Screen/Style/control constructors shared by every screen.
/// </summary>
internal static class Ui
{
    /// <summary>Glyph code points.</summary>
    public const string GlyphAdd = "\uF10A";
    /// <summary>
    /// Each glyph constant is plain text and only shows as an icon when its TextBlock uses one of
    /// the Foundation.Icons fonts, as Icon arranges.
    /// </summary>
    public const string GlyphEdit = "\uF3DE";
    public const string GlyphSearch = "\uF690";
    public const string GlyphSync = "\uF191";
    public const string GlyphCancel = "\uF36A";
    public const string GlyphFolder = "\uF42F";
    public const string GlyphDocument = "\uE558";
    public const string GlyphTools = "\uF8C1";
    public const string GlyphSettings = "\uF6AA";
    public const string GlyphInfo = "\uF4A4";
    public const string GlyphWarning = "\uF86A";
    public const string GlyphError = "\uF3F2";
    public const string GlyphSuccess = "\uF295";
    public const string GlyphMore = "\uE825";
    public const string GlyphArchive = "\uF13A";
    public const string GlyphCopy = "\uF32C";
    public const string GlyphRefresh = "\uF13E";
    public const string GlyphDelete = "\uF34D";
    public const string GlyphClock = "\uF2DE";
    /// <summary>
    /// Unlike its neighbours, this constant is a UTF-16 surrogate pair, so its string Length is 2
    /// even though it renders as a single glyph.
    /// </summary>
    public const string GlyphDrive = "\uDB80\uDF06";
    public const string GlyphUpload = "\uF1A5";
    public const string GlyphDownload = "\uF151";
    public const string GlyphCloud = "\uF2E5";
    public const string GlyphShield = "\uF6BF";
    public const string GlyphKey = "\uF4B7";
    public const string GlyphGauge = "\uF4C8";
    public const string GlyphStop = "\uF72B";
    public const string GlyphCircle = "\uF2BC";
    public const string GlyphNewFile = "\uE4DC";
    public const string GlyphNewFolder = "\uF41D";
    public const string GlyphSkipped = "\uF63E";
    public const string GlyphExcluded = "\uF7B1";
    public const string GlyphReport = "\uF38C";
    public const string GlyphChecklist = "\uE362";
    public const string GlyphPlay = "\uF606";
    public const string GlyphList = "\uECDA";
    public const string GlyphLock = "\uE790";
    public const string GlyphCode = "\uF2F0";
    public const string GlyphReview = "\uF710";

    /// <summary>Monospace font with tabular figures for code/ETA etc.</summary>
    public static readonly FontFamily Monospace = new("DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, monospace");

    /// <summary>
    /// Requests OpenType tabular figures, so every digit has the same advance width and a number
    /// keeps its width as its value changes; Metric and Tabular share this one instance.
    /// </summary>
    static readonly FontFeatureCollection TabularNumbers = new() { FontFeature.Parse("tnum") };

    /// <summary>
    /// Static, so the styles are added to the application once per process, however many windows
    /// call Prepare.
    /// </summary>
    static bool s_stylesAdded;
    /// <summary>
    /// Call before a window is shown. It installs the shared styles, then applies the app icons and
    /// binds the window background and foreground to theme brushes.
    /// </summary>
    public static void Prepare(Window window)
    {
        // Does nothing after the first successful run; without an Application it returns early and
        // leaves the flag unset.
        EnsureStyles();
        Foundation.AppIcons.Apply(window);
        Foundation.Palette.Brush(window, TemplatedControl.BackgroundProperty, "WindowBackgroundBrush");
        Foundation.Palette.Brush(window, TemplatedControl.ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>
    /// Brings a window forward whether it is hidden, minimized or simply behind others. Show comes
    /// first, then the restore from Minimized, and Activate last, so focus goes to the window in
    /// its normal state.
    /// </summary>
    public static void Present(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Application logo image.</summary>
    public static Image Logo(double size) => Foundation.AppIcons.LogoImage(size);

    /// <summary>Installs the shared navigation and table styles once per application.</summary>
    static void EnsureStyles()
    {
        var app = Application.Current;
        // When there is no Application yet, the flag stays false so a later Prepare can still
        // install the styles.
        if (app is null || s_stylesAdded) return;
        // Set before adding, so any later call returns at once instead of adding a second copy.
        s_stylesAdded = true;

        // Both fills are mid-grey at low alpha: 0x14 (20/255, about 8%) for hover and press, and
        // 0x22 (34/255, about 13%) for selection. Over a light background they darken it and over
        // a dark one they lighten it.
        var nav = new SolidColorBrush(Color.FromArgb(0x14, 0x80, 0x80, 0x80));
        var selected = new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80));
        // One Styles group covers the nav items: padding and margin, rounded corners on the
        // templated presenter, fills per state, and the pill shown only while selected. It also
        // gives "table" lists compact rows with MinHeight 0. The selected+pointerover and
        // selected+pressed entries keep the stronger selected fill while a selected item is
        // hovered or pressed.
        app.Styles.Add(new Styles
        {
            new Style(x => x.OfType<ListBoxItem>().Class("nav"))
            {
                // The Thickness(12, 8) padding gives 12 px left and right and 8 px top and bottom;
                // the 1 px top and bottom margins leave a 2 px gap between items.
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                },
            },
            new Style(x => x.OfType<ListBoxItem>().Class("nav").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4)) },
            },
            NavFill(x => x.OfType<ListBoxItem>().Class("nav").Class(":pointerover"), nav),
            NavFill(x => x.OfType<ListBoxItem>().Class("nav").Class(":pressed"), nav),
            NavFill(x => x.OfType<ListBoxItem>().Class("nav").Class(":selected"), selected),
            NavFill(x => x.OfType<ListBoxItem>().Class("nav").Class(":selected").Class(":pointerover"), selected),
            NavFill(x => x.OfType<ListBoxItem>().Class("nav").Class(":selected").Class(":pressed"), selected),
            new Style(x => x.OfType<ListBoxItem>().Class("nav").Descendant().OfType<Border>().Class("pill"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) },
            },
            new Style(x => x.OfType<ListBoxItem>().Class("nav").Class(":selected").Descendant().OfType<Border>().Class("pill"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) },
            },
            new Style(x => x.OfType<ListBox>().Class("table").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4)),
                    new Setter(Layoutable.MinHeightProperty, 0.0),
                },
            },
        });
    }

    /// <summary>
    /// Appends the template path to the caller's ListBoxItem selector, so the fill is set on the
    /// item's PART_ContentPresenter, where the rounded background is drawn.
    /// </summary>
    static Style NavFill(System.Func<Selector?, Selector?> selector, IBrush brush)
    {
        var style = new Style(x => selector(x)!
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, brush));
        return style;
    }

    // -------------------------------------------------------------------- Nav

    /// <summary>Sidebar item with a pill marker shown while selected.</summary>
    public static ListBoxItem NavItem(Control content, object tag, string spoken)
    {
        // A 3×16 accent bar. Its -8 left margin pulls it into the item's 12 px left padding, so it
        // sits about 4 px from the item edge with 5 px before the content. The "pill" class lets
        // the styles keep it hidden unless the item is selected.
        var pill = new Border
        {
            Classes = { "pill" },
            Width = 3,
            Height = 16,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-8, 0, 5, 0),
        };
        Foundation.Palette.Brush(pill, Border.BackgroundProperty, "AccentFillColorDefaultBrush");

        var panel = new DockPanel();
        // The pill is docked left; the content, added last, fills the remaining width.
        DockPanel.SetDock(pill, Dock.Left);
        panel.Children.Add(pill);
        panel.Children.Add(content);

        // The "nav" class is what every style in EnsureStyles matches on. Tag holds the caller's
        // object as given.
        var item = new ListBoxItem
        {
            Tag = tag,
            Content = panel,
            Classes = { "nav" },
        };
        // The content is a panel, not a string, so the spoken name is set explicitly.
        AutomationProperties.SetName(item, spoken);
        return item;
    }

    /// <summary>Icon and title line for a sidebar item.</summary>
    public static StackPanel NavLine(string glyph, string title)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        // A 16 px icon followed by a 12 px gap before the title.
        var icon = Icon(glyph, 16);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(icon);
        // The title wraps so long names stay inside a narrow sidebar.
        line.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        return line;
    }

    // -------------------------------------------------------------------- Pages

    /// <summary>Page with title and scrollable body.</summary>
    public static ScrollViewer Page(string title, params Control?[] content)
    {
        // 32 px side margins, 20 px top and 32 px bottom, with the 28 pt title as the first child.
        var stack = new StackPanel { Margin = new Thickness(32, 20, 32, 32) };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 28,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 16),
            TextWrapping = TextWrapping.Wrap,
        });
        // Null entries are skipped, so a caller can pass null for a control it does not want to
        // show.
        foreach (var c in content)
            if (c is not null) stack.Children.Add(c);
        // Horizontal scrolling is disabled, so the stack is measured at the viewport width and
        // wrapping text wraps instead of widening the page. Focusable is false so the scroller
        // itself takes no tab stop.
        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }

    /// <summary>Semibold heading.</summary>
    public static TextBlock Title(string text, double size = 20) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Section heading placed above a card: 20 px above it separates it from the previous card,
    /// with a 2 px left indent.
    /// </summary>
    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(2, 20, 0, 8),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Rounded container with hairline-divided rows (SettingsCard equivalent).</summary>
    public static Border Card(params Control?[] rows)
    {
        var panel = new StackPanel();
        Control? previous = null;
        // Null rows are skipped, and a divider is inserted only between two consecutive non-null
        // rows.
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (previous is not null)
            {
                var divider = new Border { Height = 1 };
                // A 1 px line drawn with the theme divider brush.
                Foundation.Palette.Brush(divider, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                // Copied into locals because previous is declared outside the loop and reassigned;
                // a closure over it would see the last row.
                Control before = previous;
                Control current = row;
                // The divider shows only while both neighbours are visible. With rows A, B and C
                // and B hidden, both dividers hide, so A and C sit next to each other with no line
                // between them.
                void RefreshVisibility() => divider.IsVisible = before.IsVisible && current.IsVisible;
                // Both neighbours are watched, so hiding or showing either row later updates the
                // divider.
                before.PropertyChanged += (_, e) =>
                {
                    if (e.Property == Visual.IsVisibleProperty)
                        RefreshVisibility();
                };
                current.PropertyChanged += (_, e) =>
                {
                    if (e.Property == Visual.IsVisibleProperty)
                        RefreshVisibility();
                };
                // Sets the starting state for rows that were already hidden when the card was
                // built.
                RefreshVisibility();
                panel.Children.Add(divider);
            }
            panel.Children.Add(row);
            previous = row;
        }
        // Rows carry their own margins, so the card frame itself has no padding.
        return CardBorder(panel);
    }

    /// <summary>
    /// Wraps a single control in the card frame with uniform padding, unlike Card, which relies on
    /// the margins of its rows.
    /// </summary>
    public static Border Box(Control content, double padding = 16)
    {
        var b = CardBorder(content);
        b.Padding = new Thickness(padding);
        return b;
    }

    /// <summary>
    /// Shared card frame for Card and Box: 6 px corners and a 1 px stroke, both theme-coloured.
    /// </summary>
    static Border CardBorder(Control child)
    {
        var border = new Border
        {
            Child = child,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        Foundation.Palette.Brush(border, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        Foundation.Palette.Brush(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return border;
    }

    /// <summary>
    /// One label/control row. Label on the left, control on the right,
    /// 48 px minimum height.
    /// </summary>
    public static Grid Row(string title, string? description = null, Control? control = null, string? glyph = null)
    {
        // The "*" column gives the label all width the control does not use; "Auto" sizes the
        // control column to its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 48,
        };
        var left = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 10, 16, 10),
        };
        var text = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        // With a glyph, the icon gets a fixed 28 px width, so titles of rows with icons start at
        // the same x.
        if (glyph is null) left.Children.Add(text);
        else
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(Icon(glyph, 16, width: 28));
            line.Children.Add(text);
            left.Children.Add(line);
        }
        // The description is indented by that same 28 px, so it lines up under the title text
        // rather than under the icon.
        if (description is not null) left.Children.Add(Secondary(description, glyph is null ? 0 : 28));
        grid.Children.Add(left);

        if (control is not null)
        {
            // Overwrites any Margin and VerticalAlignment the caller set on the control.
            control.Margin = new Thickness(0, 8, 16, 8);
            control.VerticalAlignment = VerticalAlignment.Center;
            // A caller that did not name its control gets the row title,
            // so nothing announces as a bare "Button" or "ComboBox".
            if (string.IsNullOrEmpty(AutomationProperties.GetName(control)))
                AutomationProperties.SetName(control, title);
            // The control goes in column 1, the Auto column, next to the label.
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    /// <summary>Full-width row, e.g. a picker or list that needs the entire card width.</summary>
    public static Control WideRow(Control content) => new Border
    {
        Child = content,
        Padding = new Thickness(16, 12),
    };

    // ---------------------------------------------------------------- Controls

    /// <summary>On/off switch.</summary>
    public static ToggleSwitch Switch(bool isOn, System.Action<bool> changed)
    {
        // Empty OnContent and OffContent remove the switch's text labels, and MinWidth 0 lets it
        // shrink to the toggle itself.
        var box = new ToggleSwitch
        {
            IsChecked = isOn,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
        };
        // Subscribed after IsChecked is set, so changed is not called for the starting value. A
        // null IsChecked is reported as false.
        box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>Drop-down choice among a few fixed values.</summary>
    public static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> items, T selected,
        System.Action<T> changed, double minWidth = 200)
    {
        // Each option becomes a ComboBoxItem with its value in Tag. The item equal to selected
        // under default equality becomes the selection; if several match, the last one wins, and
        // if none match, nothing is selected.
        var box = new ComboBox { MinWidth = minWidth };
        foreach (var (label, value) in items)
        {
            var row = new ComboBoxItem { Content = label, Tag = value };
            AutomationProperties.SetName(row, label);
            box.Items.Add(row);
            if (EqualityComparer<T>.Default.Equals(value, selected)) box.SelectedItem = row;
        }
        // Subscribed after the initial selection, so building the box does not invoke changed.
        box.SelectionChanged += (_, _) =>
        {
            // The type pattern does not match a null Tag, so an option whose value is null never
            // reaches changed.
            if (box.SelectedItem is ComboBoxItem { Tag: T v }) changed(v);
        };
        return box;
    }

    /// <summary>
    /// Explicit radio buttons carrying a title and an optional description each.
    /// </summary>
    public static StackPanel Options<T>(IEnumerable<(string Title, string? Description, T Value)> items,
        T selected, System.Action<T> changed)
    {
        // A fresh GUID in "N" form (32 hex digits) per call, so the radio buttons of one Options
        // stack exclude each other but not those of another stack.
        var group = Guid.NewGuid().ToString("N");
        var stack = new StackPanel();
        foreach (var (title, description, value) in items)
        {
            var body = new StackPanel();
            var label = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
            body.Children.Add(label);
            if (description is not null) body.Children.Add(Secondary(description));
            // IsChecked is set before the handler is attached, so the starting choice does not
            // invoke changed.
            var button = new RadioButton
            {
                GroupName = group,
                Content = body,
                IsChecked = EqualityComparer<T>.Default.Equals(value, selected),
                Margin = new Thickness(0, 4, 0, 4),
            };
            AutomationProperties.SetName(button, title);
            button.IsCheckedChanged += (_, _) =>
            {
                // Switching choices raises the event on both buttons; only the one becoming
                // checked calls changed, so each pick reports once.
                if (button.IsChecked == true) changed(value);
            };
            stack.Children.Add(button);
        }
        return stack;
    }

    /// <summary>
    /// Secondary text with a 2 px left indent and 6 px top gap, for notes under a card.
    /// </summary>
    public static TextBlock Footer(string text) => Secondary(text, 2, 6);

    /// <summary>
    /// 12 pt wrapping text in the theme's secondary colour. The left and top values let callers
    /// indent it, as Row does with 28.
    /// </summary>
    public static TextBlock Secondary(string text, double left = 0, double top = 2)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(left, top, 0, 0),
        };
        Foundation.Palette.Brush(block, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>
    /// Pass wrap false for single-line text that should not break.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, bool wrap = true) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>Render an icon glyph. Pass a brush key to tint it.</summary>
    public static TextBlock Icon(string glyph, double size = 16, string? brushKey = null,
        double width = double.NaN, bool filled = false)
    {
        // The default width of NaN leaves the width automatic. filled picks the filled icon font
        // over the regular one. Left alignment keeps the glyph at the start of a fixed width, such
        // as Row's 28 px slot around a 16 px glyph.
        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = size,
            Width = width,
            FontFamily = filled ? Foundation.Icons.FilledFont : Foundation.Icons.Regular,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
        };
        // Without a brush key, the icon keeps the foreground it inherits.
        if (brushKey is not null) Foundation.Palette.Brush(icon, TextBlock.ForegroundProperty, brushKey);
        return icon;
    }

    /// <summary>Command button with optional leading icon. Accent style when <paramref name="accent"/> is true.</summary>
    public static Button Button(string title, System.Action click, string? glyph = null, bool accent = false)
    {
        // At least 80 px wide with the content centred, so short labels still give a usable
        // target.
        var button = new Button
        {
            MinWidth = 80,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // With a glyph, the content becomes a 14 px icon and the title with an 8 px gap; otherwise
        // it is the plain title string.
        if (glyph is null) button.Content = title;
        else
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(Icon(glyph, 14));
            line.Children.Add(new TextBlock
            {
                Text = title,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            button.Content = line;
        }
        // The spoken name is always the title, even when the content is the icon panel.
        AutomationProperties.SetName(button, title);
        // The "accent" class selects the accent button look.
        if (accent) button.Classes.Add("accent");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Chromeless icon button with screen-reader name and tooltip.</summary>
    public static Button GlyphButton(string glyph, string name, System.Action click)
    {
        // Transparent and borderless, so only the glyph is seen. The name doubles as tooltip and
        // spoken label because the button shows no text.
        var button = new Button
        {
            Content = Icon(glyph),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Horizontal group of buttons.</summary>
    public static StackPanel Buttons(params Control[] buttons)
    {
        // Every added button after the first gets an 8 px left margin, which replaces any margin
        // it had. Null entries are skipped and do not count as first.
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            if (button is null) continue;
            if (stack.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
            stack.Children.Add(button);
        }
        return stack;
    }

    /// <summary>
    /// An empty Border of fixed height used as vertical space.
    /// </summary>
    public static Control Spacer(double height = 20) => new Border { Height = height };

    // ----------------------------------------------------------- Window plumbing

    /// <summary>Copies text to the clipboard; silent when no top level exists.</summary>
    public static void CopyText(Visual anchor, string text)
    {
        // When the control is in no TopLevel, or the TopLevel has no clipboard, nothing happens.
        var clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
        // The task is discarded, so the method returns before the clipboard write completes.
        if (clipboard is not null)
            _ = clipboard.SetTextAsync(text);
    }

    /// <summary>Window containing the given control, or null when it is not in a window.</summary>
    public static Window? WindowOf(Visual control) => TopLevel.GetTopLevel(control) as Window;

    // ---------------------------------------------------------------- Callouts

    /// <summary>Severity of a callout banner.</summary>
    public enum CalloutStyle { Info, Warning, Danger, Success }

    /// <summary>
    /// Left-aligned banner with a tinted icon, bold lead line and wrapping body lines.
    /// </summary>
    public static Border Callout(CalloutStyle style, string title, params string[] lines)
    {
        // The icon and its tint come from CalloutLook; the background is chosen separately below.
        var (glyph, brushKey) = CalloutLook(style);

        // An Auto column for the icon and a * column so the body takes the rest and wraps.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // Filled, top-aligned, and nudged down 2 px so it lines up with the first text line rather
        // than the middle of a long body.
        var icon = Icon(glyph, 16, brushKey, filled: true);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 12, 0);
        content.Children.Add(icon);

        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var line in lines)
        {
            // Null, empty or whitespace lines are left out of the display.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var text = Secondary(line, top: 4);
            text.FontSize = 13;
            body.Children.Add(text);
        }
        Grid.SetColumn(body, 1);
        content.Children.Add(body);

        var border = new Border
        {
            Child = content,
            Padding = new Thickness(14, 12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        // Danger, Warning and Success map to their own backgrounds; Info and any other value use
        // the attention background.
        Foundation.Palette.Brush(border, Border.BackgroundProperty, style switch
        {
            CalloutStyle.Danger => "SystemFillColorCriticalBackgroundBrush",
            CalloutStyle.Warning => "SystemFillColorCautionBackgroundBrush",
            CalloutStyle.Success => "SystemFillColorSuccessBackgroundBrush",
            _ => "SystemFillColorAttentionBackgroundBrush",
        });
        Foundation.Palette.Brush(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // The spoken name joins the title and every line with ". ", including blank lines the
        // display skipped: title "T" with lines "" and "x" gives "T. . x".
        AutomationProperties.SetName(border, string.Join(". ", new[] { title }.Concat(lines)));
        return border;
    }

    /// <summary>Glyph and tint for a callout severity.</summary>
    public static (string Glyph, string BrushKey) CalloutLook(CalloutStyle style) => style switch
    {
        CalloutStyle.Danger => ("\uF3F1", "SystemFillColorCriticalBrush"),
        CalloutStyle.Warning => ("\uF882", "SystemFillColorCautionBrush"),
        CalloutStyle.Success => ("\uF299", "SystemFillColorSuccessBrush"),
        _ => ("\uF4AB", "AccentTextFillColorPrimaryBrush"),
    };

    /// <summary>State icon for table rows; one glyph per outcome.</summary>
    public static TextBlock StatusGlyph(Core.Domain.SyncRunOutcome? outcome, double size = 14)
    {
        // Each known outcome gets a filled glyph in its severity colour. A null or unlisted
        // outcome gets the hollow GlyphCircle in the tertiary colour.
        var (glyph, brushKey, filled) = outcome switch
        {
            Core.Domain.SyncRunOutcome.Success => ("\uF299", "SystemFillColorSuccessBrush", true),
            Core.Domain.SyncRunOutcome.CompletedWithWarnings => ("\uF882", "SystemFillColorCautionBrush", true),
            Core.Domain.SyncRunOutcome.Cancelled => ("\uF743", "TextFillColorSecondaryBrush", true),
            Core.Domain.SyncRunOutcome.Failed => ("\uF3F1", "SystemFillColorCriticalBrush", true),
            _ => (GlyphCircle, "TextFillColorTertiaryBrush", false),
        };
        var icon = Icon(glyph, size, brushKey, filled: filled);
        // Fixed at size + 4 (18 px for the default 14), so the text after the icon lines up across
        // rows.
        icon.Width = size + 4;
        return icon;
    }

    /// <summary>
    /// Small labelled value cell for dense views, announced as "title: value".
    /// </summary>
    public static StackPanel Metric(string title, string value, string? brushKey = null)
    {
        // At least 120 px wide with 24 px right and 12 px bottom margins, spacing metrics apart
        // inside a grid.
        var stack = new StackPanel
        {
            Margin = new Thickness(0, 0, 24, 12),
            MinWidth = 120,
        };
        stack.Children.Add(Secondary(title, 0, 0));
        var number = new TextBlock
        {
            Text = value,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
            FontFeatures = TabularNumbers,
        };
        if (brushKey is not null) Foundation.Palette.Brush(number, TextBlock.ForegroundProperty, brushKey);
        stack.Children.Add(number);
        // One name for the whole cell, so it is read as "title: value" rather than as two separate
        // texts.
        AutomationProperties.SetName(stack, $"{title}: {value}");
        return stack;
    }

    /// <summary>Applies tabular figures in an object initializer.</summary>
    public static T Tabular<T>(this T text) where T : TextBlock
    {
        // Returns the same instance so it can be chained inline, for example Text("12").Tabular().
        text.FontFeatures = TabularNumbers;
        return text;
    }

    /// <summary>Uniform grid of metrics.</summary>
    public static UniformGrid MetricGrid(int columns, params Control[] metrics)
    {
        // Only Columns is set, so the grid works out the rows from the child count: five metrics
        // in three columns make two rows, with one empty cell in the second.
        var grid = new UniformGrid { Columns = columns };
        foreach (var metric in metrics) grid.Children.Add(metric);
        return grid;
    }

    /// <summary>
    /// Mode label pill with an icon. Update mode takes the attention tint,
    /// other modes the caution tint.
    /// </summary>
    public static Border ModeBadge(Core.Domain.SyncMode mode)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // Update shows GlyphAdd; every other mode shows GlyphSync.
        stack.Children.Add(Icon(mode == Core.Domain.SyncMode.Update ? GlyphAdd : GlyphSync, 12));
        stack.Children.Add(new TextBlock
        {
            Text = Core.Domain.SyncModeText.DisplayName(mode),
            Margin = new Thickness(6, 0, 0, 0),
            FontWeight = FontWeight.SemiBold,
        });
        var badge = new Border
        {
            Child = stack,
            Padding = new Thickness(10, 4),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Update uses the attention background; every other mode uses the caution background.
        Foundation.Palette.Brush(badge, Border.BackgroundProperty,
            mode == Core.Domain.SyncMode.Update ? "SystemFillColorAttentionBackgroundBrush" : "SystemFillColorCautionBackgroundBrush");
        // Update mode also gets a hairline border.
        if (mode == Core.Domain.SyncMode.Update)
        {
            badge.BorderThickness = new Thickness(1);
            Foundation.Palette.Brush(badge, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        }
        // The spoken name fills the localized format with the mode's display name and summary; the
        // tooltip shows the summary alone.
        AutomationProperties.SetName(badge, string.Format(
            AlneRio.Resources.Strings.Mode_BadgeSpoken,
            Core.Domain.SyncModeText.DisplayName(mode),
            Core.Domain.SyncModeText.Summary(mode)));
        ToolTip.SetTip(badge, Core.Domain.SyncModeText.Summary(mode));
        return badge;
    }

    /// <summary>
    /// Compact label/value pair for page header summaries.
    /// </summary>
    public static StackPanel Chip(string label, string value)
    {
        // An 11 pt secondary caption above a semibold value, with a 28 px right margin between
        // chips and 6 px below.
        var stack = new StackPanel { Margin = new Thickness(0, 0, 28, 6) };
        var caption = Secondary(label, 0, 0);
        caption.FontSize = 11;
        stack.Children.Add(caption);
        stack.Children.Add(new TextBlock { Text = value, FontWeight = FontWeight.SemiBold });
        // Read as one "label: value" unit, as in Metric.
        AutomationProperties.SetName(stack, $"{label}: {value}");
        return stack;
    }

    /// <summary>
    /// Expandable block for content too specific for a row (diagnostic detail,
    /// long path lists).
    /// </summary>
    public static Expander Expander(string header, Control content, bool expanded = false, string? brushKey = null)
    {
        var head = new TextBlock
        {
            Text = header,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        // An optional tint for the header text only; the content keeps its own colours.
        if (brushKey is not null) Foundation.Palette.Brush(head, TextBlock.ForegroundProperty, brushKey);
        // Both stretch settings let the body fill the full width, so long path lists and
        // diagnostics are not squeezed. It starts collapsed unless expanded is true.
        var box = new Expander
        {
            Header = head,
            Content = content,
            IsExpanded = expanded,
            Margin = new Thickness(0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The expander is announced by its header string.
        AutomationProperties.SetName(box, header);
        return box;
    }

    /// <summary>Text block showing a path.</summary>
    public static PathTextBlock PathText(string path) => new() { Path = path };

    /// <summary>Copyable text for details, errors and configuration lines.</summary>
    public static SelectableTextBlock Selectable(string text, double size = 12,
        bool wrap = true, FontFamily? font = null)
    {
        // Text the user can select and copy, 12 pt by default. Pass wrap false to keep long lines
        // unbroken.
        var block = new SelectableTextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // The font is changed only when one is given, such as Monospace; otherwise the inherited
        // font applies.
        if (font is not null) block.FontFamily = font;
        return block;
    }

    /// <summary>Integer with group separators in the current culture.</summary>
    public static string N(int value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
