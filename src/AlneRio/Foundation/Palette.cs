/*
 * Holds the brush table the views use and loads it into Avalonia's theme dictionaries. AddTo
 * builds one SolidColorBrush per key for light and one for dark, and App calls it from Initialize.
 * Brush binds a property to a key through a resource observable, so the value switches when the
 * theme variant changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace AlneRio.Foundation;

/// <summary>The brushes the views name, in light and dark, and the dynamic binding to them.</summary>
public static class Palette
{
    /// <summary>
    /// Each row pairs a resource key with its light and dark colors, each a packed uint that
    /// Color.FromUInt32 reads; adding a brush takes one row here.
    /// </summary>
    private static readonly (string Key, uint Light, uint Dark)[] Colors =
    [
        ("WindowBackgroundBrush", 0xFFF3F3F3, 0xFF202020),
        ("TextFillColorPrimaryBrush", 0xFF1B1B1B, 0xFFFFFFFF),
        ("TextFillColorSecondaryBrush", 0xFF616161, 0xFFCFCFCF),
        ("TextFillColorTertiaryBrush", 0xFF8A8A8A, 0xFF9A9A9A),
        ("AccentFillColorDefaultBrush", 0xFF005FB8, 0xFF60CDFF),
        ("AccentTextFillColorPrimaryBrush", 0xFF003E92, 0xFF99EBFF),
        ("DividerStrokeColorDefaultBrush", 0xFFE5E5E5, 0xFF3A3A3A),
        ("CardBackgroundFillColorDefaultBrush", 0xFFFFFFFF, 0xFF2B2B2B),
        ("CardStrokeColorDefaultBrush", 0xFFE5E5E5, 0xFF1C1C1C),
        ("SystemFillColorCriticalBackgroundBrush", 0xFFFDE7E9, 0xFF442726),
        ("SystemFillColorCautionBackgroundBrush", 0xFFFFF4CE, 0xFF433519),
        ("SystemFillColorSuccessBackgroundBrush", 0xFFDFF6DD, 0xFF393D1B),
        ("SystemFillColorAttentionBackgroundBrush", 0xFFF6F6F6, 0xFF2E2E2E),
        ("SystemFillColorCriticalBrush", 0xFFC42B1C, 0xFFFF99A4),
        ("SystemFillColorCautionBrush", 0xFF9D5D00, 0xFFFCE100),
        ("SystemFillColorSuccessBrush", 0xFF0F7B0F, 0xFF6CCB5F),
    ];

    /// <summary>Puts every brush into <paramref name="resources"/>, one dictionary per theme.</summary>
    public static void AddTo(IResourceDictionary resources)
    {
        ResourceDictionary light = new(), dark = new();
        foreach (var (key, lightColor, darkColor) in Colors)
        {
            light[key] = new SolidColorBrush(Color.FromUInt32(lightColor));
            dark[key] = new SolidColorBrush(Color.FromUInt32(darkColor));
        }
        // Setting by variant replaces any dictionary already there, so calling AddTo twice keeps
        // only the second set of brushes.
        resources.ThemeDictionaries[ThemeVariant.Light] = light;
        resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
    }

    /// <summary>Binds <paramref name="property"/> to the brush named <paramref name="resourceKey"/>, following theme changes.</summary>
    public static void Brush(StyledElement target, AvaloniaProperty property, string resourceKey) =>
        target.Bind(property, target.GetResourceObservable(resourceKey));
}
