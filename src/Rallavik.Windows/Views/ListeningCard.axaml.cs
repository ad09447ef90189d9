/*
 * Keeps the live transcription scroller pinned to its bottom, scrolling to the end when the card
 * joins the visual tree and whenever the bound AppState reports a LiveTranscription change. Each
 * data context change moves the PropertyChanged subscription from the old state to the new one.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Rallavik.Windows.Views;

public partial class ListeningCard : Avalonia.Controls.UserControl
{
    private readonly ScrollViewer? _liveScroll;
    private Rallavik.Windows.ViewModels.AppState? _appState;

    public ListeningCard()
    {
        AvaloniaXamlLoader.Load(this);
        _liveScroll = this.FindControl<ScrollViewer>("LiveScroll");
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => _liveScroll?.ScrollToEnd());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous state first, so a replaced context no longer triggers scrolls
        // here.
        if (_appState is not null) _appState.PropertyChanged -= OnAppStateChanged;
        // Any context that is not an AppState leaves this null, so nothing subscribes.
        _appState = DataContext as Rallavik.Windows.ViewModels.AppState;
        if (_appState is not null) _appState.PropertyChanged += OnAppStateChanged;
    }

    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Rallavik.Windows.ViewModels.AppState.LiveTranscription))
            Dispatcher.UIThread.Post(() => _liveScroll?.ScrollToEnd());
    }
}
