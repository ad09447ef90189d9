using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// A call that is not live: being dialled, ended, or not made.
/// </summary>
public partial class CallResultCard : UserControl
{
    public CallResultCard()
    {
        InitializeComponent();
    }
}
