/*
 * Avalonia user control whose content comes entirely from its XAML markup, loaded when it is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Rallavik.Windows.Views;

public partial class LimitReachedView : UserControl
{
    public LimitReachedView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loading the XAML here builds the control's visual content for this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
