/*
 * Defines a white-only palette whose four shades differ only in alpha, plus one shared solid brush
 * per color, built once as static fields.
 */
using Avalonia.Media;

namespace Rallavik.Windows;

public static class Theme
{
    public static readonly Color Foreground = Color.FromArgb(255, 255, 255, 255);
    /// <summary>
    /// Alpha 217 of 255 is about 85% opacity; Muted at 128 is about 50% and Surface at 38 about
    /// 15%.
    /// </summary>
    public static readonly Color Accent = Color.FromArgb(217, 255, 255, 255);
    public static readonly Color Muted = Color.FromArgb(128, 255, 255, 255);
    public static readonly Color Surface = Color.FromArgb(38, 255, 255, 255);

    public static readonly IBrush ForegroundBrush = new SolidColorBrush(Foreground);
    public static readonly IBrush AccentBrush = new SolidColorBrush(Accent);
    public static readonly IBrush MutedBrush = new SolidColorBrush(Muted);
    public static readonly IBrush SurfaceBrush = new SolidColorBrush(Surface);
}
