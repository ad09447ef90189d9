using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// A call ringing on the Rallavik number, with answer and decline.
/// </summary>
public partial class IncomingCallCard : UserControl
{
    public IncomingCallCard()
    {
        InitializeComponent();
    }
}
