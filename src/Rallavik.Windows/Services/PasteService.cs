using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using SharpHook;
using SharpHook.Native;

namespace Rallavik.Windows.Services;

/// <summary>
/// Gets dictated text into the window the user was working in: remembers that window when a
/// dictation starts, gives it the focus back, and pastes through the clipboard with a simulated Ctrl+V.
/// </summary>
public sealed class PasteService
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    private readonly EventSimulator _simulator = new();
    private Window? _clipboardOwner;

    /// <summary>The window the text goes to: the one that had the focus when the dictation started.</summary>
    public nint PreviousWindowHandle { get; private set; }

    public void CapturePreviousWindow()
    {
        var window = GetForegroundWindow();
        // A click on the floater gives it the focus; the window the user was writing in stays the target.
        if (window == 0 || IsOwnWindow(window))
        {
            Console.WriteLine("[PasteService] The focus is on no other window; keeping the previous target");
            return;
        }
        PreviousWindowHandle = window;
        Console.WriteLine($"[PasteService] Target window 0x{window:x}");
    }

    /// <summary>The remembered window while it still exists, else zero.</summary>
    public nint GetCurrentPasteTarget() =>
        PreviousWindowHandle != 0 && IsWindow(PreviousWindowHandle) ? PreviousWindowHandle : 0;

    public bool IsTargetFocused() => PreviousWindowHandle != 0 && GetForegroundWindow() == PreviousWindowHandle;

    public void RestoreFocusToPreviousWindow()
    {
        if (PreviousWindowHandle == 0 || IsTargetFocused()) return;
        if (!SetForegroundWindow(PreviousWindowHandle))
            Console.WriteLine($"[PasteService] Could not focus 0x{PreviousWindowHandle:x}");
    }

    public async Task CopyToClipboardAsync(string text)
    {
        // Avalonia's clipboard belongs to a top level and is used from the UI thread.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (Clipboard() is { } clipboard) await clipboard.SetTextAsync(text);
            else Console.WriteLine("[PasteService] No clipboard");
        });
    }

    /// <summary>Puts the text on the clipboard, focuses the target window and pastes it there.</summary>
    public async Task PasteTextAsync(string text)
    {
        await CopyToClipboardAsync(text);
        RestoreFocusToPreviousWindow();
        // The window manager takes a moment to move the focus; keys sent before it lands go astray.
        await Task.Delay(100);
        SendCtrlV();
        Console.WriteLine($"[PasteService] Pasted {text.Length} chars");
    }

    /// <summary>Pastes into whatever has the focus now; called from worker threads, never the UI thread.</summary>
    public void PasteViaClipboard(string text)
    {
        CopyToClipboardAsync(text).GetAwaiter().GetResult();
        SendCtrlV();
    }

    public void SendCtrlEnd() => SendChord(KeyCode.VcLeftControl, KeyCode.VcEnd);

    private void SendCtrlV() => SendChord(KeyCode.VcLeftControl, KeyCode.VcV);

    private void SendChord(KeyCode modifier, KeyCode key)
    {
        _simulator.SimulateKeyPress(modifier);
        _simulator.SimulateKeyPress(key);
        _simulator.SimulateKeyRelease(key);
        _simulator.SimulateKeyRelease(modifier);
    }

    private static bool IsOwnWindow(nint window)
    {
        GetWindowThreadProcessId(window, out var process);
        return process == Environment.ProcessId;
    }

    // A tray program may have no window open; a hidden one still reaches the system clipboard.
    private IClipboard? Clipboard() => (_clipboardOwner ??= new Window()).Clipboard;
}
