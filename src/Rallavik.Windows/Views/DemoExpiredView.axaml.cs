using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// Shown when the demo's time has run out.
/// </summary>
public partial class DemoExpiredView : UserControl
{
    public DemoExpiredView()
    {
        InitializeComponent();
    }
}
