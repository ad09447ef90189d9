// Stand-in for SharpHook's EventSimulator: key presses and releases sent to the X display with XTest,
// so they reach the window that has the keyboard focus.
using System.Collections.Concurrent;
using SharpHook.Data;
using SharpHook.Native;

namespace SharpHook;

public sealed class EventSimulator
{
    private static readonly object Gate = new();
    private static nint _display;
    // When each key was last sent, so the hook can tell its own process's keys from the user's.
    private static readonly ConcurrentDictionary<KeyCode, DateTime> Sent = new();

    public UioHookResult SimulateKeyPress(KeyCode key) => Send(key, true);

    public UioHookResult SimulateKeyRelease(KeyCode key) => Send(key, false);

    internal static bool WasSimulated(KeyCode key) =>
        Sent.TryGetValue(key, out var at) && DateTime.UtcNow - at < TimeSpan.FromMilliseconds(500);

    private static UioHookResult Send(KeyCode key, bool press)
    {
        lock (Gate)
        {
            if (_display == 0) _display = X11.Open();
            if (_display == 0) return UioHookResult.Failure;
            var keycode = X11.XKeysymToKeycode(_display, KeySyms.Of(key));
            if (keycode == 0) return UioHookResult.Failure;
            Sent[key] = DateTime.UtcNow;
            X11.XTestFakeKeyEvent(_display, keycode, press ? 1 : 0, 0);
            X11.XFlush(_display);
            return UioHookResult.Success;
        }
    }
}
