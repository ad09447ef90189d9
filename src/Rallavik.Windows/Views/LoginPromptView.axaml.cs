using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// Asks someone who is not signed in how to go on: sign in, try the demo, or use this PC.
/// </summary>
public partial class LoginPromptView : UserControl
{
    public LoginPromptView()
    {
        InitializeComponent();
    }
}
