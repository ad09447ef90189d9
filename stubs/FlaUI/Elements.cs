// Stand-in for FlaUI.Core's AutomationElement with its property and pattern values, and the Value
// and Text patterns (FlaUI.Core.Patterns) of TextTarget's field.
using FlaUI.Core.Identifiers;
using FlaUI.Core.Patterns;
using Rectangle = System.Drawing.Rectangle;

namespace FlaUI.Core.AutomationElements
{
    public sealed class AutomationElement
    {
        private readonly nint _window;
        private readonly TextTargetField? _field;

        internal AutomationElement(nint window, AutomationElement? parent, TextTargetField? field)
        {
            _window = window;
            _field = field;
            Parent = parent;
            Properties = new AutomationElementPropertyValues(
                new AutomationProperty<nint>(() => _window),
                new AutomationProperty<int>(() => _field?.State().Pid ?? X11.ProcessId(_window)));
            Patterns = new AutomationElementPatternValues(
                new AutomationPattern<IValuePattern>(field),
                new AutomationPattern<ITextPattern>(field));
        }

        public AutomationElement? Parent { get; }
        public AutomationElementPropertyValues Properties { get; }
        public AutomationElementPatternValues Patterns { get; }
        public string Name => _field != null ? "Text" : X11.Title(_window);
    }

    public sealed record AutomationElementPropertyValues(AutomationProperty<nint> NativeWindowHandle, AutomationProperty<int> ProcessId);

    public sealed record AutomationElementPatternValues(AutomationPattern<IValuePattern> Value, AutomationPattern<ITextPattern> Text);
}

namespace FlaUI.Core.Identifiers
{
    public enum TextUnit { Character, Format, Word, Line, Paragraph, Page, Document }

    public enum TextPatternRangeEndpoint { Start, End }
}

namespace FlaUI.Core.Patterns
{
    public interface IValuePattern
    {
        AutomationProperty<string> Value { get; }
        void SetValue(string value);
    }

    public interface ITextPattern
    {
        ITextRange DocumentRange { get; }
        ITextRange[] GetSelection();
    }

    public interface ITextRange
    {
        ITextRange Clone();
        string GetText(int maxLength);
        int Move(TextUnit unit, int count);
        void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, ITextRange targetRange, TextPatternRangeEndpoint targetEndpoint);
        void Select();
        Rectangle[] GetBoundingRectangles();
    }
}

namespace FlaUI.Core
{
    /// <summary>TextTarget's text field, read from and written to through TextTarget's file.</summary>
    internal sealed class TextTargetField(nint window) : IValuePattern, ITextPattern
    {
        /// <summary>Throws as an element that went away does, once TextTarget lost its window or quit.</summary>
        public TextTargetFile.FieldState State() =>
            TextTargetFile.Read() is { } state && state.Window == window
                ? state
                : throw new InvalidOperationException("The element is not available any more");

        public AutomationProperty<string> Value => new(() => State().Text);

        public void SetValue(string value) => TextTargetFile.Write(State() with { Text = value, Caret = value.Length });

        public ITextRange DocumentRange => new Range(this, 0, State().Text.Length);

        public ITextRange[] GetSelection() => [new Range(this, State().Caret, State().Caret)];

        private sealed class Range(TextTargetField field, int start, int end) : ITextRange
        {
            private int _start = start, _end = end;

            public ITextRange Clone() => new Range(field, _start, _end);

            public string GetText(int maxLength)
            {
                var text = field.State().Text;
                var s = Math.Min(_start, text.Length);
                var length = Math.Min(_end, text.Length) - s;
                return text.Substring(s, maxLength < 0 ? length : Math.Min(length, maxLength));
            }

            // Only characters are units in a plain text field; the others move as far as characters.
            public int Move(TextUnit unit, int count)
            {
                var length = field.State().Text.Length;
                var from = _start;
                _start = _end = Math.Clamp(_start + count, 0, length);
                return _start - from;
            }

            public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, ITextRange targetRange, TextPatternRangeEndpoint targetEndpoint)
            {
                var target = (Range)targetRange;
                var at = targetEndpoint == TextPatternRangeEndpoint.Start ? target._start : target._end;
                if (endpoint == TextPatternRangeEndpoint.Start) { _start = at; _end = Math.Max(_end, at); }
                else { _end = at; _start = Math.Min(_start, at); }
            }

            public void Select() => TextTargetFile.Write(field.State() with { Caret = _start });

            // The field reports where its caret is drawn, so a collapsed range at the caret has a rectangle.
            public Rectangle[] GetBoundingRectangles() =>
                field.State() is { CaretRect: { } rect } state && _start == _end && _start == state.Caret ? [rect] : [];
        }
    }
}
