using Avalonia.Controls;
using Avalonia.Input;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// Floater for a picked dictionary suggestion. Hovering the card is reported
/// to the view model (pointer enter/leave).
/// </summary>
public partial class WordFixAskCard : UserControl
{
    public WordFixAskCard()
    {
        InitializeComponent();
        // Hover changes go unreported while DataContext is null or not an AppState.
        PointerEntered += (_, _) =>
            (DataContext as AppState)?.NotifyWordFixAskHover(true);
        PointerExited += (_, _) =>
            (DataContext as AppState)?.NotifyWordFixAskHover(false);
    }
}
