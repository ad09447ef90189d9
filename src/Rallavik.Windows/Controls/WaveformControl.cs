using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Rallavik.Windows.Controls;

/// <summary>
/// Bars for the most recent audio levels (0 to 1), newest on the right. While not
/// recording every bar rests at its minimum height.
/// </summary>
public class WaveformControl : Control
{
    public static readonly StyledProperty<IEnumerable<float>?> AudioLevelsProperty =
        AvaloniaProperty.Register<WaveformControl, IEnumerable<float>?>(nameof(AudioLevels));

    public static readonly StyledProperty<bool> IsRecordingProperty =
        AvaloniaProperty.Register<WaveformControl, bool>(nameof(IsRecording));

    private static readonly IBrush BarBrush = new SolidColorBrush(Color.Parse("#FFE8F0F0"));
    private static readonly IBrush IdleBrush = new SolidColorBrush(Color.Parse("#80E8F0F0"));

    static WaveformControl()
    {
        AffectsRender<WaveformControl>(AudioLevelsProperty, IsRecordingProperty);
    }

    public IEnumerable<float>? AudioLevels
    {
        get => GetValue(AudioLevelsProperty);
        set => SetValue(AudioLevelsProperty, value);
    }

    public bool IsRecording
    {
        get => GetValue(IsRecordingProperty);
        set => SetValue(IsRecordingProperty, value);
    }

    public int BarCount { get; set; } = 5;
    public double BarWidth { get; set; } = 3;
    public double BarSpacing { get; set; } = 2;
    public double MinBarHeight { get; set; } = 4;
    public double MaxBarHeight { get; set; } = 18;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // The collection grows in place, so its changes have to be watched as well.
        if (change.Property != AudioLevelsProperty) return;
        if (change.OldValue is INotifyCollectionChanged old) old.CollectionChanged -= OnLevelsChanged;
        if (change.NewValue is INotifyCollectionChanged levels) levels.CollectionChanged += OnLevelsChanged;
    }

    private void OnLevelsChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        var levels = IsRecording ? (AudioLevels?.TakeLast(BarCount).ToArray() ?? []) : [];
        var span = MaxBarHeight - MinBarHeight;
        for (var i = 0; i < BarCount; i++)
        {
            // Levels fill the bars from the right; missing ones sit at the minimum.
            var index = i - (BarCount - levels.Length);
            var level = index >= 0 ? Math.Clamp(levels[index], 0f, 1f) : 0f;
            var height = MinBarHeight + span * level;
            var x = i * (BarWidth + BarSpacing);
            var y = (Bounds.Height - height) / 2;
            context.DrawRectangle(IsRecording ? BarBrush : IdleBrush, null,
                new RoundedRect(new Rect(x, y, BarWidth, height), BarWidth / 2));
        }
    }
}
