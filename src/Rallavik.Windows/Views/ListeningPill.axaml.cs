using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// The compact recording pill: a slim capsule carrying the waveform,
/// the elapsed time, two inline pickers (microphone, language) and stop,
/// then an expand control that toggles the full floater.
/// </summary>
public partial class ListeningPill : UserControl
{
    private TextBlock? _elapsed;
    private DispatcherTimer? _timer;
    private MenuFlyout? _menu;

    public ListeningPill()
    {
        InitializeComponent();
        _elapsed = this.FindControl<TextBlock>("Elapsed");

        // Each picker's menu is built by FloaterMenus at open time, so it
        // reflects the current state.
        var languageButton = this.FindControl<Button>("LanguageButton");
        var micButton = this.FindControl<Button>("MicButton");
        if (languageButton != null)
        {
            languageButton.Click += (_, _) =>
            {
                _menu?.Hide();
                if (DataContext is AppState appState)
                    _menu = FloaterMenus.ShowLanguageMenu(languageButton, appState);
            };
        }
        if (micButton != null)
        {
            micButton.Click += (_, _) =>
            {
                _menu?.Hide();
                if (DataContext is AppState appState)
                    _menu = FloaterMenus.ShowMicrophoneMenu(micButton, appState);
            };
        }

        AttachedToVisualTree += (_, _) => StartClock();
        DetachedFromVisualTree += (_, _) =>
        {
            _timer?.Stop();
            _menu?.Hide();
        };
    }

    private void StartClock()
    {
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();
    }

    private void Tick()
    {
        if (_elapsed == null) return;
        if (DataContext is not AppState appState) return;
        _elapsed.Text = FloaterMenus.Elapsed(appState.RecordingStartTime);
    }
}
