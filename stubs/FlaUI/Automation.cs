// Stand-in for FlaUI.Core's automation entry point and FlaUI.UIA3's UIA3Automation: the focused
// element is the focused X11 top-level window, or TextTarget's text field when that window is
// TextTarget's (known from TextTarget's file). As in UI Automation, the top-level window's parent is
// the desktop, here the X root window.
using FlaUI.Core.AutomationElements;

namespace FlaUI.Core
{
    public abstract class AutomationBase : IDisposable
    {
        /// <summary>Throws when there is no X display, as creating UIA3Automation fails without UI Automation.</summary>
        protected AutomationBase()
        {
            if (!X11.Available) throw new InvalidOperationException("No X display for UI automation");
        }

        public AutomationElement? FocusedElement()
        {
            var window = X11.ForegroundWindow();
            if (window == 0) return null;
            var top = new AutomationElement(window, new AutomationElement(X11.RootWindow(), null, null), null);
            return TextTargetFile.Read() is { } state && state.Window == window
                ? new AutomationElement(0, top, new TextTargetField(window))
                : top;
        }

        public void Dispose() { }
    }

    /// <summary>One property of an element, read when asked.</summary>
    public sealed class AutomationProperty<T>(Func<T> read)
    {
        public T ValueOrDefault
        {
            get
            {
                try { return read(); }
                catch (InvalidOperationException) { return default!; }
            }
        }
    }

    public sealed class AutomationPattern<T>(T? pattern) where T : class
    {
        public T? PatternOrDefault => pattern;
    }
}

namespace FlaUI.UIA3
{
    public sealed class UIA3Automation : Core.AutomationBase { }
}
