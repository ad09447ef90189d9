using Avalonia.Controls;
using Rallavik.Windows.Services;

namespace Rallavik.Windows.Views;

/// <summary>
/// The welcome guide: the dictation shortcuts as they are set now, signing in, the
/// compact countdown, and whether the guide opens at start.
/// </summary>
public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
        DataContext = App.AppState;

        Refresh();
        // The guide stays open behind other windows and the tray brings it forward again, by which
        // time the shortcuts or the start choice may have changed in the settings window.
        Activated += (_, _) => Refresh();
        ShowAtStart.IsCheckedChanged += (_, _) => Settings.ShowWelcomeOnStartup = ShowAtStart.IsChecked == true;
        DoneButton.Click += (_, _) => Close();
    }

    private void Refresh()
    {
        PasteKeys.Text = ShortcutStore.Shared.Get(ShortcutAction.Paste).Display;
        StreamKeys.Text = ShortcutStore.Shared.Get(ShortcutAction.Stream).Display;
        ShowAtStart.IsChecked = Settings.ShowWelcomeOnStartup;
    }
}
