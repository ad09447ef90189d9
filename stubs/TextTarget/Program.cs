// Stands in for "the other application" the user dictates into: one window with one text field.
// It keeps TextTarget's file (see FlaUI.Core.TextTargetFile) up to date with the field's text, caret
// and caret rectangle on the screen, and applies the text and caret that UI automation writes there.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using FlaUI.Core;

AppBuilder.Configure<TargetApp>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);

internal sealed class TargetApp : Application
{
    private TextBox? _field;
    private Window? _window;
    private TextTargetFile.FieldState? _written;

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        _field = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = "" };
        _field.PastingFromClipboard += (_, e) =>
        {
            e.Handled = true;
            Task.Run(XClipboard.ReadText).ContinueWith(read => Dispatcher.UIThread.Post(() => Paste(read.Result)));
        };
        _window = new Window { Title = "TextTarget", Width = 480, Height = 240, Content = _field, Position = new PixelPoint(100, 100) };
        _window.Opened += (_, _) =>
        {
            _window.Activate();
            _field.Focus();
            // A file left from an earlier run is replaced, not taken as a write from outside.
            _written = TextTargetFile.Read();
            Write();
            // Polled rather than watched: the writes are small and a poll sees a rename as surely as a change.
            DispatcherTimer.Run(() => { Poll(); return true; }, TimeSpan.FromMilliseconds(40));
        };
        ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow = _window;
        base.OnFrameworkInitializationCompleted();
    }

    private void Poll()
    {
        if (TextTargetFile.Read() is { } file && file != _written && _field != null)
        {
            Console.WriteLine($"[TextTarget] Written from outside: {file.Text.Length} chars, caret {file.Caret}");
            _field.Text = file.Text;
            _field.CaretIndex = file.Caret;
            _field.SelectionStart = _field.SelectionEnd = file.Caret;
            _written = file;
        }
        Write();
    }

    /// <summary>Puts the pasted text in place of the selection, with the caret after it.</summary>
    private void Paste(string? pasted)
    {
        if (string.IsNullOrEmpty(pasted) || _field == null) return;
        var text = _field.Text ?? "";
        var start = Math.Min(_field.SelectionStart, _field.SelectionEnd);
        var end = Math.Max(_field.SelectionStart, _field.SelectionEnd);
        _field.Text = text[..start] + pasted + text[end..];
        _field.CaretIndex = _field.SelectionStart = _field.SelectionEnd = start + pasted.Length;
        Console.WriteLine($"[TextTarget] Pasted {pasted.Length} chars");
    }

    private void Write()
    {
        if (_field == null || _window == null) return;
        var state = new TextTargetFile.FieldState(_window.TryGetPlatformHandle()?.Handle ?? 0, Environment.ProcessId,
            _field.Text ?? "", _field.CaretIndex, CaretRect());
        // A write from outside that the next poll has yet to take is not overwritten.
        if (state == _written || TextTargetFile.Read() != _written) return;
        TextTargetFile.Write(state);
        _written = state;
    }

    /// <summary>The caret as screen pixels, from the field's text layout.</summary>
    private System.Drawing.Rectangle? CaretRect()
    {
        var presenter = _field!.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        if (presenter == null || _window == null) return null;
        var hit = presenter.TextLayout.HitTestTextPosition(_field.CaretIndex);
        if (presenter.TranslatePoint(hit.TopLeft, _window) is not { } point) return null;
        var screen = _window.PointToScreen(point);
        var scale = _window.RenderScaling;
        return new System.Drawing.Rectangle(screen.X, screen.Y, Math.Max(1, (int)(hit.Width * scale)), (int)Math.Ceiling(hit.Height * scale));
    }
}
