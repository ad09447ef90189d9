/*
 * Shows a meeting's elapsed time and a level bar for the AppState found in DataContext. Attaching
 * to the visual tree starts a one-second timer that refreshes the text and subscribes to the
 * state's level changes. Detaching stops the timer and unsubscribes. Pointer hover is forwarded to
 * the captured state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Rallavik.Windows.Views;

public partial class MeetingPill : UserControl
{
    private TextBlock? _elapsed;
    private Avalonia.Controls.Border? _level;
    private DispatcherTimer? _timer;
    private Rallavik.Windows.ViewModels.AppState? _state;

    public MeetingPill()
    {
        AvaloniaXamlLoader.Load(this);
        _elapsed = this.FindControl<TextBlock>("Elapsed");
        _level = this.FindControl<Avalonia.Controls.Border>("Level");
        // The state is captured only on attach, so a DataContext set afterwards is not subscribed
        // until the control is re-attached; hover notifications do nothing until then.
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
        PointerEntered += (_, _) => _state?.NotifyMeetingAskHover(true);
        PointerExited += (_, _) => _state?.NotifyMeetingAskHover(false);
    }

    private void Attach()
    {
        // Stopping any earlier timer keeps a re-attach from leaving two timers ticking.
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();

        if (DataContext is Rallavik.Windows.ViewModels.AppState state)
        {
            _state = state;
            state.PropertyChanged += OnStateChanged;
        }
    }

    private void Detach()
    {
        _timer?.Stop();
        if (_state is not null) _state.PropertyChanged -= OnStateChanged;
        _state = null;
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Rallavik.Windows.ViewModels.AppState.MeetingLevel) || _level is null || _state is null) return;
        var level = _state.MeetingLevel;
        // The level is read before posting; the width scales it by 34 and never drops below 3, so
        // a level of 0.5 gives 17 and a level of 0 gives 3.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _level.Width = Math.Max(3, 34 * level));
    }

    private void Tick()
    {
        if (_elapsed is null || DataContext is not Rallavik.Windows.ViewModels.AppState state) return;
        _elapsed.Text = FloaterMenus.Elapsed(state.MeetingStartTime, state.MeetingFreeSeconds);
        // The tooltip is cleared when there is no free-seconds limit.
        ToolTip.SetTip(_elapsed, state.MeetingFreeSeconds is { } s
            ? $"Free meeting minutes: the recording stops and is saved at {FloaterMenus.Clock(s)}."
            : (string?)null);
    }
}
