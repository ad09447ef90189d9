using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Rallavik.Windows.Views;

/// <summary>
/// A small question window. <c>ShowDialog&lt;bool&gt;</c> answers true for the confirm button
/// and false for Cancel or closing the window. The optional secondary button runs its
/// action and leaves the question open, so a page it opens can be read before deciding.
/// Shown without an owner, <see cref="Confirmed"/> holds the same answer once it has closed.
/// </summary>
public class ConfirmWindow : Window
{
    public bool Confirmed { get; private set; }

    public ConfirmWindow(string title, string detail, string confirmLabel, string? secondaryLabel, Action? secondaryAction)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (secondaryLabel != null && secondaryAction != null)
        {
            var secondary = new Button { Content = secondaryLabel };
            secondary.Click += (_, _) => secondaryAction();
            buttons.Children.Add(secondary);
        }
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(false);
        var confirm = new Button { Content = confirmLabel, IsDefault = true };
        confirm.Classes.Add("accent");
        confirm.Click += (_, _) => { Confirmed = true; Close(true); };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);

        var content = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        content.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
        content.Children.Add(buttons);
        Content = content;
    }
}
