// Placeholder font: the Fluent System Icons fonts the glyphs come from are not available; see the summary below.
using Avalonia.Media;

namespace AlneRio.Foundation;

/// <summary>
/// The glyph fonts. Placeholder: the views' glyphs are code points of the Fluent System Icons fonts, and no
/// served package holds those fonts with them (FluentIcons.Resources.Avalonia 2.1.343 maps its icons to other
/// code points and needs Avalonia 12), so the glyphs fall to the default font.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Both fonts return the default family, so regular and filled glyphs render alike.
    /// </summary>
    public static FontFamily Regular => FontFamily.Default;

    public static FontFamily FilledFont => FontFamily.Default;
}
