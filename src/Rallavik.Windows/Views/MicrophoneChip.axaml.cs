using Avalonia.Controls;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// The microphone in use; a click opens the same picker as the listening pill's.
/// </summary>
public partial class MicrophoneChip : UserControl
{
    private MenuFlyout? _menu;

    public MicrophoneChip()
    {
        InitializeComponent();
        ChipButton.Click += (_, _) =>
        {
            _menu?.Hide();
            if (DataContext is AppState appState)
                _menu = FloaterMenus.ShowMicrophoneMenu(ChipButton, appState);
        };
        DetachedFromVisualTree += (_, _) => _menu?.Hide();
    }
}
