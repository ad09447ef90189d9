using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// A meeting that is not live: starting, uploading, saved or failed.
/// </summary>
public partial class MeetingResultCard : UserControl
{
    public MeetingResultCard()
    {
        InitializeComponent();
    }
}
