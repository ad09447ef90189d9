using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// A live call: who, how long, how many, hang up; below it, when opened, the people on
/// the call and a search to add someone.
/// </summary>
public partial class CallPill : UserControl
{
    private DispatcherTimer? _timer;

    public CallPill()
    {
        InitializeComponent();
        Search.Picked += (number, name) => (DataContext as AppState)?.RequestAddToCall(number, name);
        AttachedToVisualTree += (_, _) =>
        {
            _timer?.Stop();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
            Tick();
        };
        DetachedFromVisualTree += (_, _) => _timer?.Stop();
    }

    private void Tick()
    {
        if (DataContext is AppState state)
            Elapsed.Text = FloaterMenus.Elapsed(state.CallLiveSince);
    }
}
