using FlaUI.Core.AutomationElements;
using FlaUI.Core.Identifiers;
using FlaUI.Core.Patterns;
using FlaUI.UIA3;

namespace Rallavik.Windows.Services;

/// <summary>What a caret lookup in the target window found.</summary>
public enum CaretObservation
{
    Unavailable,
    Found,
    FocusOutsideWindow,
}

public sealed record CaretProbe((int X, int Y, int Width, int Height)? Rectangle, CaretObservation Observation);

/// <summary>A text field read again and again while the user edits it (see WordFixWatcher).</summary>
public interface ITextFieldReader : IDisposable
{
    /// <summary>Names the field in the log.</summary>
    string Description { get; }

    /// <summary>The field's text, at most one character past <paramref name="maxLength"/> so a caller sees it is too long.</summary>
    string? ReadText(int maxLength);

    /// <summary>The caret's offset in the text, or null where the field reports none or is longer than <paramref name="maxLength"/>.</summary>
    int? CaretOffset(int maxLength);
}

/// <summary>
/// UI Automation of the field the user types in, in another application: its text, the text on either
/// side of the caret, full-text writes with the caret placed, and where the caret is on the screen.
/// </summary>
public sealed class UIAutomationService
{
    private readonly UIA3Automation? _automation;

    public UIAutomationService()
    {
        try
        {
            _automation = new UIA3Automation();
        }
        catch (Exception error)
        {
            Console.WriteLine($"[UIAutomationService] UI Automation is not available: {error.Message}");
        }
    }

    /// <summary>Whether carets can be followed at all on this system.</summary>
    public bool IsCaretTrackingSupported => _automation != null;

    /// <summary>Whether the last <see cref="TryGetFocusedCaretScreenBounds"/> found no caret in another application's field.</summary>
    public bool LastFocusReadFailed { get; private set; }

    public string? GetCurrentText() => Read(() => Focused()?.Patterns.Value.PatternOrDefault?.Value.ValueOrDefault);

    /// <summary>The text before the caret and after it; a selection counts as neither, so it is written over.</summary>
    public (string Before, string After)? GetTextAroundCursor() => Read<(string, string)?>(() =>
    {
        if (Focused()?.Patterns.Text.PatternOrDefault is not { } text || text.GetSelection() is not [var selection, ..]) return null;
        var before = text.DocumentRange.Clone();
        before.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.Start);
        var after = text.DocumentRange.Clone();
        after.MoveEndpointByRange(TextPatternRangeEndpoint.Start, selection, TextPatternRangeEndpoint.End);
        return (before.GetText(-1), after.GetText(-1));
    });

    public bool SetFullText(string fullText) => Read(() =>
    {
        if (Focused()?.Patterns.Value.PatternOrDefault is not { } value) return false;
        value.SetValue(fullText);
        return true;
    });

    /// <summary>
    /// Writes the whole field and puts the caret at <paramref name="caretIndex"/>, only while the focus is
    /// still in <paramref name="targetWindow"/>. An unchanged text is not written again, so a caret move
    /// does not redraw the field.
    /// </summary>
    public bool SetFullTextSmooth(string fullText, nint targetWindow, int caretIndex) => Read(() =>
    {
        var element = Focused();
        if (element == null || WindowOf(element) != targetWindow) return false;
        if (element.Patterns.Value.PatternOrDefault is not { } value || element.Patterns.Text.PatternOrDefault is not { } text) return false;
        if (value.Value.ValueOrDefault != fullText) value.SetValue(fullText);
        var caret = text.DocumentRange.Clone();
        caret.MoveEndpointByRange(TextPatternRangeEndpoint.End, caret, TextPatternRangeEndpoint.Start);
        caret.Move(TextUnit.Character, caretIndex);
        caret.Select();
        return true;
    });

    public (int X, int Y, int Width, int Height)? GetCaretScreenRect() => Read(() => CaretRect(Focused()));

    public (int X, int Y, int Width, int Height)? TryGetFocusedCaretScreenBounds()
    {
        var element = Read(Focused);
        // The focus on this program's own window (the floater) says nothing about the other field.
        if (element != null && element.Properties.ProcessId.ValueOrDefault == Environment.ProcessId)
        {
            LastFocusReadFailed = false;
            return null;
        }
        var rect = Read(() => CaretRect(element));
        LastFocusReadFailed = rect == null;
        return rect;
    }

    public CaretProbe GetCaretProbe(nint targetWindow) => Read(() =>
    {
        var element = Focused();
        if (element == null) return new CaretProbe(null, CaretObservation.Unavailable);
        if (WindowOf(element) != targetWindow) return new CaretProbe(null, CaretObservation.FocusOutsideWindow);
        return CaretRect(element) is { } rect
            ? new CaretProbe(rect, CaretObservation.Found)
            : new CaretProbe(null, CaretObservation.Unavailable);
    }) ?? new CaretProbe(null, CaretObservation.Unavailable);

    public ITextFieldReader? CaptureFocusedField() => Read(() =>
        Focused() is { } element && element.Patterns.Text.PatternOrDefault != null
            ? new FocusedField(element, $"the field in \"{Title(element)}\"")
            : null);

    private AutomationElement? Focused() => _automation?.FocusedElement();

    private static nint WindowOf(AutomationElement element)
    {
        for (AutomationElement? e = element; e != null; e = e.Parent)
            if (e.Properties.NativeWindowHandle.ValueOrDefault is var handle and not 0) return handle;
        return 0;
    }

    private static string Title(AutomationElement element)
    {
        // The window is the element right below the desktop, the root of every element's parents.
        var e = element;
        while (e.Parent is { Parent: not null } parent) e = parent;
        return e.Name;
    }

    private static (int X, int Y, int Width, int Height)? CaretRect(AutomationElement? element)
    {
        if (element?.Patterns.Text.PatternOrDefault?.GetSelection() is not [var selection, ..]) return null;
        return selection.GetBoundingRectangles() is [var r, ..] ? (r.X, r.Y, r.Width, r.Height) : null;
    }

    // Another application's field can go away between two calls; that reads as nothing found.
    private static T? Read<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch (Exception error)
        {
            Console.WriteLine($"[UIAutomationService] {error.Message}");
            return default;
        }
    }

    private sealed class FocusedField(AutomationElement element, string description) : ITextFieldReader
    {
        private ITextPattern? _text = element.Patterns.Text.PatternOrDefault;

        public string Description => description;

        public string? ReadText(int maxLength) => _text?.DocumentRange.GetText(maxLength + 1);

        public int? CaretOffset(int maxLength)
        {
            if (_text?.GetSelection() is not [var selection, ..]) return null;
            var before = _text.DocumentRange.Clone();
            before.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.Start);
            var offset = before.GetText(maxLength + 1).Length;
            return offset > maxLength ? null : offset;
        }

        // Lets go of the field, so a watch that outlives its field reads nothing rather than a stale one.
        public void Dispose() => _text = null;
    }
}
