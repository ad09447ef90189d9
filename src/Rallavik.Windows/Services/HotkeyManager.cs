using Avalonia.Threading;
using SharpHook;
using SharpHook.Native;

namespace Rallavik.Windows.Services;

/// <summary>
/// The global shortcuts, heard through a system-wide keyboard and mouse hook so they work whichever
/// window has the focus. Besides the registered shortcuts it reports the user's other keys and clicks,
/// which is how the app notices that the user went on typing after a dictation, and it catches the
/// next combination for the settings window's shortcut buttons.
/// </summary>
public sealed class HotkeyManager
{
    /// <summary>A key the user pressed that is no registered shortcut (modifiers alone excluded).</summary>
    public event Action<KeyCode>? UserKeyPressed;

    /// <summary>A mouse button the user pressed anywhere.</summary>
    public event Action? UserClicked;

    private sealed record Registration(KeyShortcut Shortcut, Action OnPressed, Action? OnReleased, Func<bool>? IsActive, bool Swallow);

    private readonly object _gate = new();
    private readonly List<Registration> _registrations = new();
    private readonly HashSet<KeyCode> _down = new();
    // The shortcut each held key started, so its release reaches the same registration even when
    // the shortcuts were re-registered or the condition changed in between.
    private readonly Dictionary<KeyCode, Registration> _pressed = new();
    private readonly Action<Action> _dispatch;
    private Action<KeyShortcut?>? _capture;
    private SimpleGlobalHook? _hook;

    // The callbacks change the app's state, which belongs to the UI thread; the hook calls in on its own.
    public HotkeyManager() : this(action => Dispatcher.UIThread.Post(action)) { }

    internal HotkeyManager(Action<Action> dispatch) => _dispatch = dispatch;

    public void Start()
    {
        if (_hook != null) return;
        _hook = new SimpleGlobalHook();
        _hook.KeyPressed += (_, e) => e.SuppressEvent = OnKeyDown(e.Data.KeyCode, e.IsEventSimulated);
        _hook.KeyReleased += (_, e) => OnKeyUp(e.Data.KeyCode);
        _hook.MousePressed += (_, e) =>
        {
            if (!e.IsEventSimulated) _dispatch(() => UserClicked?.Invoke());
        };
        _hook.RunAsync().ContinueWith(task =>
            Console.WriteLine($"[HotkeyManager] Hook stopped: {task.Exception?.InnerException?.Message ?? "done"}"));
        Console.WriteLine("[HotkeyManager] Hook started");
    }

    /// <summary>
    /// Calls <paramref name="onPressed"/> when the shortcut goes down and <paramref name="onReleased"/>
    /// when its key comes up again, but only while <paramref name="isActive"/> says so (always when null).
    /// With <paramref name="swallow"/> the key is asked to be kept from the focused window.
    /// </summary>
    public void Register(KeyShortcut shortcut, Action onPressed, Action? onReleased, Func<bool>? isActive, bool swallow)
    {
        lock (_gate) _registrations.Add(new Registration(shortcut, onPressed, onReleased, isActive, swallow));
    }

    public void UnregisterAll()
    {
        lock (_gate) _registrations.Clear();
    }

    /// <summary>
    /// Hands the next key with its modifiers to <paramref name="onCaptured"/> instead of acting on it;
    /// Esc alone hands null, which cancels. No shortcut fires while capturing.
    /// </summary>
    public void BeginCapture(Action<KeyShortcut?> onCaptured)
    {
        lock (_gate) _capture = onCaptured;
    }

    public void CancelCapture()
    {
        lock (_gate) _capture = null;
    }

    private HotkeyModifiers Held() =>
        _down.Aggregate(HotkeyModifiers.None, (held, key) => held | KeyShortcut.ModifierOf(key));

    /// <summary>A key went down; returns whether it should be kept from the focused window.</summary>
    internal bool OnKeyDown(KeyCode key, bool simulated)
    {
        Action? callback;
        bool swallow;
        lock (_gate)
        {
            // A held key repeats; only its first press means anything.
            if (!_down.Add(key)) return _pressed.TryGetValue(key, out var held) && held.Swallow;
            if (simulated || KeyShortcut.ModifierOf(key) != HotkeyModifiers.None) return false;

            var modifiers = Held();
            if (_capture is { } capture)
            {
                _capture = null;
                var shortcut = key == KeyCode.VcEscape && modifiers == HotkeyModifiers.None ? null : new KeyShortcut(key, modifiers);
                _dispatch(() => capture(shortcut));
                return true;
            }

            var match = _registrations.FirstOrDefault(r =>
                r.Shortcut.Key == key && r.Shortcut.Modifiers == modifiers && (r.IsActive?.Invoke() ?? true));
            if (match != null)
            {
                _pressed[key] = match;
                callback = match.OnPressed;
                swallow = match.Swallow;
            }
            else
            {
                callback = () => UserKeyPressed?.Invoke(key);
                swallow = false;
            }
        }
        _dispatch(callback);
        return swallow;
    }

    internal void OnKeyUp(KeyCode key)
    {
        Action? released = null;
        lock (_gate)
        {
            _down.Remove(key);
            if (_pressed.Remove(key, out var registration)) released = registration.OnReleased;
        }
        if (released != null) _dispatch(released);
    }
}
