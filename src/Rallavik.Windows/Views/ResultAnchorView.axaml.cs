/*
 * Shows a flyout of suggestion actions for an AppState data context and shows or hides its Keep
 * and Menu buttons on hover. Pointer enter and exit set the two buttons' visibility, keep them
 * shown while the state reports its floater menu open, and pass the hover flag to the state. The
 * countdown and menu buttons each build a new flyout and show it at the countdown button.
 * Detaching hides any open flyout and resets hover.
 */
namespace Rallavik.Windows.Views;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;

public partial class ResultAnchorView : UserControl
{
    /// <summary>
    /// The last flyout opened, kept so that a new open or a detach can hide it first.
    /// </summary>
    private MenuFlyout? _menu;

    public ResultAnchorView()
    {
        InitializeComponent();
        PointerEntered += (_, _) => SetHover(true);
        PointerExited += (_, _) => SetHover(false);
        DetachedFromVisualTree += (_, _) =>
        {
            _menu?.Hide();
            SetHover(false);
        };
        CountdownButton.Click += (_, _) => OpenMenu();
        MenuButton.Click += (_, _) => OpenMenu();
    }

    private void SetHover(bool hovering)
    {
        // Without an AppState data context, hover changes nothing.
        if (this.DataContext is not AppState state)
        {
            return;
        }
        this.KeepButton.IsVisible = hovering || state.IsFloaterMenuOpen;
        this.MenuButton.IsVisible = hovering || state.IsFloaterMenuOpen;
        state.NotifySuggestionBarHover(hovering);
    }

    private void OpenMenu()
    {
        // No menu opens unless the state allows applying a suggestion.
        if (this.DataContext is not AppState state || !state.CanApplySuggestion)
        {
            return;
        }

        // Hides the previous flyout so two are not left open at once.
        _menu?.Hide();
        var flyout = FloaterMenus.CreateMenu(state);
        _menu = flyout;

        var styles = new[]
        {
            ("Improve", "improve"),
            ("Shorter", "shorten"),
            ("Formal", "formal"),
            ("Friendly", "friendly"),
            ("Clean", "cleanup"),
        };
        foreach (var (name, key) in styles)
        {
            // The parameter is the key, not the label, so Shorter sends "shorten".
            flyout.Items.Add(new MenuItem { Header = name, Command = state.ApplyStyleCommand, CommandParameter = key });
        }

        flyout.Items.Add(new Separator());
        var translate = new MenuItem { Header = "Translate" };
        foreach (var language in AppState.TranscriptionLanguages)
        {
            translate.Items.Add(new MenuItem
            {
                Header = language.Name,
                Command = state.ApplyTranslateCommand,
                CommandParameter = language.Name,
            });
        }
        flyout.Items.Add(translate);

        if (state.HasTemplateModes)
        {
            var template = new MenuItem { Header = "Template" };
            foreach (var mode in state.RefineTemplateModes)
            {
                template.Items.Add(new MenuItem
                {
                    Header = mode.Name,
                    Command = state.ApplyTemplateCommand,
                    CommandParameter = mode,
                });
            }
            flyout.Items.Add(template);
        }

        flyout.Items.Add(new Separator());
        flyout.Items.Add(new MenuItem
        {
            Header = "Keep as is",
            Command = state.DismissSuggestionsCommand,
        });

        // On close, hover is recomputed from IsPointerOver, so the buttons hide if the pointer
        // left while the menu was open.
        flyout.Closed += (_, _) => SetHover(IsPointerOver);
        flyout.ShowAt(this.CountdownButton);
    }
}
