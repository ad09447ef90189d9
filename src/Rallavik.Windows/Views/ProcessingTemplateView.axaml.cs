/*
 * Runs a small busy indicator while the control is in the visual tree. On attach, it rebuilds an
 * 18-pixel arc in the spinner canvas and starts two dispatcher timers. One timer cycles the status
 * text through one to three dots every 400 ms, and the other rotates the arc. On detach, both
 * timers are stopped and dropped, so attaching again creates fresh ones.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace Rallavik.Windows.Views
{
    public partial class ProcessingTemplateView : UserControl
    {
        private TextBlock? _formattingText;
        private DispatcherTimer? _dotTimer;
        private DispatcherTimer? _spinTimer;
        private Canvas? _spinnerCanvas;
        private int _dotCount;
        private double _spinAngle;
        private Arc? _arc;

        public ProcessingTemplateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The named lookups return null when no such control exists, which is why every later use
        /// checks for null.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            _formattingText = this.FindControl<TextBlock>("FormattingText");
            _spinnerCanvas = this.FindControl<Canvas>("SpinnerCanvas");
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (_spinnerCanvas != null)
            {
                // Clearing first keeps a repeated attach from stacking a second arc on the canvas.
                _spinnerCanvas.Children.Clear();

                _arc = new Arc
                {
                    Width = 18,
                    Height = 18,
                    StrokeThickness = 2,
                    Stroke = new SolidColorBrush(Color.Parse("#999999")),
                    StrokeLineCap = PenLineCap.Round,
                    StartAngle = 0,
                    SweepAngle = 270
                };
                _spinnerCanvas.Children.Add(_arc);
            }

            _dotCount = 0;
            _dotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _dotTimer.Tick += (_, _) =>
            {
                // The count cycles 1, 2, 0, so the first tick shows two dots, then three, then
                // one.
                _dotCount = (_dotCount + 1) % 3;
                if (_formattingText != null)
                    _formattingText.Text = "Formatting" + new string('.', _dotCount + 1);
            };
            _dotTimer.Start();

            _spinAngle = 0;
            _spinTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _spinTimer.Tick += (_, _) =>
            {
                // At 6 degrees per 16 ms tick, a full turn takes 60 ticks, about 0.96 s; only the
                // start angle moves, so the 270-degree gap rotates.
                _spinAngle = (_spinAngle + 6) % 360;
                if (_arc != null)
                    _arc.StartAngle = _spinAngle;
            };
            _spinTimer.Start();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Without stopping, the timers would keep ticking after the control leaves the tree.
            _dotTimer?.Stop();
            _dotTimer = null;

            _spinTimer?.Stop();
            _spinTimer = null;

            base.OnDetachedFromVisualTree(e);
        }
    }
}
