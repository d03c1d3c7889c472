using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

namespace AlneRio.Views;

/// <summary>
/// Shows a file path in a monospace font. When there isn't room, the middle of the path is
/// dropped, and the full path stays a hover away.
/// </summary>
internal sealed class PathTextBlock : Decorator
{
    private readonly TextBlock _text = new() { FontFamily = Ui.Monospace, FontSize = 13 };
    private string _path = "";

    public PathTextBlock() => Child = _text;

    public string Path
    {
        get => _path;
        set
        {
            _path = value ?? "";

            ToolTip.SetTip(this, _path.Length > 0 ? _path : null);
            AutomationProperties.SetName(this, _path);

            // The shortened form depends on the space on offer, so it's decided in measure.
            _text.Text = _path;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var shown = Fit(availableSize.Width);
        // Assigning only on change avoids invalidating the child again on every measure pass.
        if (_text.Text != shown) _text.Text = shown;
        return base.MeasureOverride(availableSize);
    }

    private string Fit(double width)
    {
        // Infinite width means no constraint, so the full path is shown. Paths under 8 characters
        // are never shortened.
        if (double.IsInfinity(width) || _path.Length < 8 || WidthOf(_path) <= width)
            return _path;

        // Too long: find the most characters that fit, keeping the start and the end and
        // dropping the middle.
        var low = 0;
        var high = _path.Length - 1;
        while (low < high)
        {
            // Rounding the midpoint up lets low = keep still narrow the range, so the loop ends.
            // If nothing fits, low stays 0 and only the ellipsis is shown.
            var keep = (low + high + 1) / 2;
            if (WidthOf(Shortened(keep)) <= width) low = keep;
            else high = keep - 1;
        }

        return Shortened(low);
    }

    private string Shortened(int keep)
    {
        // A third of the kept characters come from the start and the rest from the end, which
        // favours the file name: keep 10 gives 3 leading and 7 trailing.
        var lead = keep / 3;
        return _path[..lead] + "…" + _path[^(keep - lead)..];
    }

    private double WidthOf(string text)
    {
        var run = new FormattedText(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
            _text.FontSize, null);
        return run.WidthIncludingTrailingWhitespace;
    }
}
