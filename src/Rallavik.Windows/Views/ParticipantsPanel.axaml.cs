using Avalonia.Controls;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// Under the meeting pill: who is on the meeting's phone line, and a search to ring
/// someone in.
/// </summary>
public partial class ParticipantsPanel : UserControl
{
    public ParticipantsPanel()
    {
        InitializeComponent();
        Search.Picked += (number, _) => (DataContext as AppState)?.RequestAddParticipant(number);
    }
}
