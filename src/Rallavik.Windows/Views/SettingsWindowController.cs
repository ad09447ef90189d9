using Avalonia.Controls;
using Rallavik.Windows.Services;

namespace Rallavik.Windows.Views;

/// <summary>
/// Owns the single shared Settings window: builds it once, reuses it across
/// opens, brings it to front, and can jump it to a specific tab.
/// </summary>
public static class SettingsWindowController
{
    private static SettingsWindow? _window;

    public static void Show(SettingsTab tab, HotkeyManager hotkeys)
    {
        if (_window == null)
        {
            _window = new SettingsWindow(hotkeys);
            // Drop the reference on close so the next Show builds a fresh window rather than
            // reusing a closed one.
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }

        // Runs on every call, so reopening also switches tabs.
        _window.SelectTab(tab);
        _window.Activate();
    }
}
