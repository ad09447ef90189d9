using Avalonia.Controls;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// Asks whether to record a meeting that was just detected. Hovering holds the
/// countdown, so the card is reported to the view model on pointer enter and leave.
/// </summary>
public partial class MeetingAskCard : UserControl
{
    public MeetingAskCard()
    {
        InitializeComponent();
        PointerEntered += (_, _) => (DataContext as AppState)?.NotifyMeetingAskHover(true);
        PointerExited += (_, _) => (DataContext as AppState)?.NotifyMeetingAskHover(false);
    }
}
