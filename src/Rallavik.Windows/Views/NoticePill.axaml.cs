using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// A one-line notice after a dictation, such as why nothing was inserted.
/// </summary>
public partial class NoticePill : UserControl
{
    public NoticePill()
    {
        InitializeComponent();
    }
}
