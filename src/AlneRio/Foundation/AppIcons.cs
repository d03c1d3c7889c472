// Placeholder art: the project has no logo yet, so the window icon and the logo are a blank
// (transparent) bitmap generated here.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AlneRio.Foundation;

/// <summary>The window icon and the logo.</summary>
public static class AppIcons
{
    /// <summary>
    /// Each call makes a new 32×32 bitmap, so the icon and every logo get their own instance.
    /// </summary>
    private static WriteableBitmap Blank() =>
        new(new PixelSize(32, 32), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);

    public static void Apply(Window window) => window.Icon = new WindowIcon(Blank());

    /// <summary>
    /// Width and Height set only the displayed size; the bitmap itself stays 32 pixels.
    /// </summary>
    public static Image LogoImage(double size) => new() { Source = Blank(), Width = size, Height = size };
}
