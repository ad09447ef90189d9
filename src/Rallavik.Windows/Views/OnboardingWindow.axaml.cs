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

        PasteKeys.Text = ShortcutStore.Shared.Get(ShortcutAction.Paste).Display;
        StreamKeys.Text = ShortcutStore.Shared.Get(ShortcutAction.Stream).Display;

        ShowAtStart.IsChecked = Settings.ShowWelcomeOnStartup;
        ShowAtStart.IsCheckedChanged += (_, _) => Settings.ShowWelcomeOnStartup = ShowAtStart.IsChecked == true;
        DoneButton.Click += (_, _) => Close();
    }
}
