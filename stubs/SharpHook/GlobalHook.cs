// Stand-in for SharpHook's global hook (SimpleGlobalHook and its event args): every key and mouse
// button of the X display, recorded with the X RECORD extension on a background thread.
using System.Runtime.InteropServices;
using SharpHook.Data;
using SharpHook.Native;

namespace SharpHook;

public abstract class HookEventArgs : EventArgs
{
    /// <summary>X11 cannot hold an event back from the other windows; the flag is kept for the callers.</summary>
    public bool SuppressEvent { get; set; }

    /// <summary>True for the events this process sent itself through <see cref="EventSimulator"/>.</summary>
    public bool IsEventSimulated { get; init; }
}

public sealed class KeyboardHookEventArgs(KeyboardEventData data) : HookEventArgs
{
    public KeyboardEventData Data { get; } = data;
}

public sealed class MouseHookEventArgs : HookEventArgs;

public sealed unsafe class SimpleGlobalHook : IDisposable
{
    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;
    public event EventHandler<MouseHookEventArgs>? MousePressed;
    public event EventHandler<MouseHookEventArgs>? MouseReleased;

    public bool IsRunning { get; private set; }

    private volatile bool _stop;
    private readonly Dictionary<byte, KeyCode> _codes = new();
    // X repeats a held key as a release and a press with the same time stamp; the release is held
    // back one event so that a repeat reads as another press, as the key-down repeats of Windows do.
    private (byte Code, uint Time)? _pendingRelease;

    // The RECORD callback is a plain function pointer; it finds its hook through this.
    [ThreadStatic] private static SimpleGlobalHook? _current;

    private readonly ManualResetEventSlim _stopped = new(false);

    public Task RunAsync()
    {
        // A recording context left enabled by a process that just ends is the server's to clean up;
        // it is ended here instead, as the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Dispose();
            _stopped.Wait(TimeSpan.FromMilliseconds(500));
        };
        return Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
    }

    private void Run()
    {
        var control = X11.Open();
        var data = X11.Open();
        if (control == 0 || data == 0) throw new InvalidOperationException("No X display to hook (DISPLAY is not set or not reachable)");

        foreach (var code in Enum.GetValues<KeyCode>())
        {
            var keycode = KeySyms.Of(code) is var sym and > 0 ? X11.XKeysymToKeycode(control, sym) : (byte)0;
            if (keycode != 0) _codes.TryAdd(keycode, code);
        }

        var range = X11.XRecordAllocRange();
        Marshal.WriteByte(range, X11.DeviceEventsOffset, X11.KeyPress);
        Marshal.WriteByte(range, X11.DeviceEventsOffset + 1, X11.ButtonRelease);
        var clients = X11.XRecordAllClients;
        var context = X11.XRecordCreateContext(control, 0, &clients, 1, &range, 1);
        X11.XFree(range);
        X11.XSync(control, 0);
        if (context == 0) throw new InvalidOperationException("The X display has no RECORD extension");

        _current = this;
        X11.XRecordEnableContextAsync(data, context, &OnRecorded, 0);
        IsRunning = true;
        try
        {
            while (!_stop)
            {
                X11.XRecordProcessReplies(data);
                FlushRelease();
                Thread.Sleep(5);
            }
        }
        finally
        {
            IsRunning = false;
            X11.XRecordDisableContext(control, context);
            X11.XRecordFreeContext(control, context);
            X11.XSync(control, 0);
            X11.XCloseDisplay(data);
            X11.XCloseDisplay(control);
            _stopped.Set();
        }
    }

    [UnmanagedCallersOnly]
    private static void OnRecorded(nint closure, nint intercept)
    {
        try
        {
            if (Marshal.ReadInt32(intercept, X11.CategoryOffset) == 0 && _current is { } hook)
            {
                var raw = (byte*)Marshal.ReadIntPtr(intercept, X11.DataOffset);
                hook.OnEvent(raw[0], raw[1], *(uint*)(raw + 4));
            }
        }
        catch (Exception error)
        {
            Console.WriteLine($"[SimpleGlobalHook] Handler failed: {error.Message}");
        }
        finally
        {
            X11.XRecordFreeData(intercept);
        }
    }

    private void OnEvent(byte type, byte detail, uint time)
    {
        if (_pendingRelease is { } pending)
        {
            _pendingRelease = null;
            var repeat = type == X11.KeyPress && detail == pending.Code && time == pending.Time;
            if (!repeat) RaiseKey(KeyReleased, pending.Code);
        }

        switch (type)
        {
            case X11.KeyPress: RaiseKey(KeyPressed, detail); break;
            case X11.KeyRelease: _pendingRelease = (detail, time); break;
            case X11.ButtonPress or X11.ButtonRelease when detail is >= 1 and <= 5:
                (type == X11.ButtonPress ? MousePressed : MouseReleased)?.Invoke(this, new MouseHookEventArgs());
                break;
        }
    }

    private void FlushRelease()
    {
        if (_pendingRelease is not { } pending) return;
        _pendingRelease = null;
        RaiseKey(KeyReleased, pending.Code);
    }

    private void RaiseKey(EventHandler<KeyboardHookEventArgs>? handler, byte keycode)
    {
        var code = _codes.GetValueOrDefault(keycode, KeyCode.VcUndefined);
        handler?.Invoke(this, new KeyboardHookEventArgs(new KeyboardEventData(code))
        {
            IsEventSimulated = EventSimulator.WasSimulated(code),
        });
    }

    public void Dispose() => _stop = true;
}
