using Avalonia;
using Avalonia.Controls;

namespace Rallavik.Windows.Services;

/// <summary>
/// The window the hidden voice page lives in. WebView2 needs a native parent window, so this one is
/// shown, but it is a few pixels large, transparent, off screen, never activated and never in the
/// taskbar: nobody is meant to see or reach it.
/// </summary>
public sealed class VoiceHostWindow : Window
{
    public VoiceHostWindow()
    {
        Title = "Rallavik voice";
        Width = 4;
        Height = 4;
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        SystemDecorations = SystemDecorations.None;
        Opacity = 0;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = new PixelPoint(-10000, -10000);
    }
}
