/*
 * A user control that forwards pointer hover to the AppState and opens a popup menu of translation
 * languages or refine templates from two buttons. It keeps one menu at a time in _menu, hiding the
 * previous one before building a new one. It also hides the menu when the control leaves the
 * visual tree, or when the state reports the floater collapsed or suggestions hidden. Its
 * PropertyChanged subscription follows whichever AppState is the current data context.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

public partial class ResultCard : UserControl
{
    private AppState? _appState;
    private MenuFlyout? _menu;

    public ResultCard()
    {
        InitializeComponent();
        PointerEntered += (_, _) => (DataContext as AppState)?.NotifySuggestionBarHover(true);
        PointerExited += (_, _) => (DataContext as AppState)?.NotifySuggestionBarHover(false);
        // Hides any open menu so it does not stay on screen after the card is removed.
        DetachedFromVisualTree += (_, _) => _menu?.Hide();

        var translateButton = this.FindControl<Button>("TranslateButton");
        var templateButton = this.FindControl<Button>("TemplateButton");
        if (translateButton is not null)
            translateButton.Click += (_, _) => ShowTranslateMenu(translateButton);
        if (templateButton is not null)
            templateButton.Click += (_, _) => ShowTemplateMenu(templateButton);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unsubscribes from the previous state first, so a replaced AppState no longer calls into
        // this card.
        if (_appState is not null)
        {
            _appState.PropertyChanged -= OnStateChanged;
        }

        _appState = DataContext as AppState;
        if (_appState is not null)
        {
            _appState.PropertyChanged += OnStateChanged;
        }
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Runs on every property change, not only on these two flags; the menu closes as soon as
        // either flag is false.
        if (_appState is not null && (!_appState.FloaterExpanded || !_appState.ShowSuggestions))
            _menu?.Hide();
    }

    private void ShowTranslateMenu(Button anchor)
    {
        if (DataContext is not AppState appState)
            return;
        _menu?.Hide();
        var menu = _menu = FloaterMenus.CreateMenu(appState);
        // Translate items pass the language name as the command parameter, while template items
        // below pass the whole mode object.
        foreach (var language in AppState.TranscriptionLanguages)
        {
            var item = new MenuItem
            {
                Header = language.Name,
                Command = appState.ApplyTranslateCommand,
                CommandParameter = language.Name,
            };
            menu.Items.Add(item);
        }

        menu.ShowAt(anchor);
    }

    private void ShowTemplateMenu(Button anchor)
    {
        if (DataContext is not AppState appState)
            return;
        _menu?.Hide();
        var menu = _menu = FloaterMenus.CreateMenu(appState);
        foreach (var mode in appState.RefineTemplateModes)
        {
            var item = new MenuItem
            {
                Header = mode.Name,
                Command = appState.ApplyTemplateCommand,
                CommandParameter = mode,
            };
            menu.Items.Add(item);
        }

        // With no template modes the menu is still stored in _menu but never shown.
        if (menu.Items.Count == 0)
            return;
        menu.ShowAt(anchor);
    }
}
