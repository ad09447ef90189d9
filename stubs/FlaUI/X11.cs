// Part of the FlaUI stand-in: the libX11 calls that find the focused top-level window, its title and
// process.
using System.Runtime.InteropServices;
using System.Text;

namespace FlaUI.Core;

internal static class X11
{
    private const string X = "libX11.so.6";

    [DllImport(X)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X)] private static extern nint XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport(X)] private static extern int XGetInputFocus(nint display, out nint focus, out int revertTo);
    [DllImport(X)] private static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport(X)] private static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length, int delete,
        nint type, out nint actualType, out int actualFormat, out nuint items, out nuint after, out nint data);
    [DllImport(X)] private static extern int XFree(nint data);

    // The process of a window's client, for windows without _NET_WM_PID (Avalonia sets none).
    private const string XRes = "libXRes.so.1";
    [StructLayout(LayoutKind.Sequential)] private struct ClientIdSpec { public nint Client; public uint Mask; }
    [DllImport(XRes)] private static extern int XResQueryClientIds(nint display, nint count, ref ClientIdSpec specs, out nint idCount, out nint ids);
    [DllImport(XRes)] private static extern int XResGetClientPid(nint value);
    [DllImport(XRes)] private static extern void XResClientIdsDestroy(nint count, nint ids);
    private const int ClientIdValueSize = 32;

    private static readonly object Gate = new();
    private static nint _display;

    private static nint Display()
    {
        // A connection of its own, used under Gate; no XInitThreads, which would break the UI's connection.
        if (_display == 0) _display = XOpenDisplay(0);
        return _display;
    }

    public static bool Available
    {
        get { lock (Gate) return Display() != 0; }
    }

    /// <summary>
    /// The top-level window with the keyboard focus: the window manager's active window when one
    /// runs, else the focused window's ancestor just below the root.
    /// </summary>
    public static nint ForegroundWindow()
    {
        lock (Gate)
        {
            var display = Display();
            if (display == 0) return 0;
            var root = XDefaultRootWindow(display);
            if (Property(display, root, "_NET_ACTIVE_WINDOW") is { Length: >= 8 } active && BitConverter.ToInt64(active) is var w and not 0)
                return (nint)w;

            XGetInputFocus(display, out var window, out _);
            if (window == 0 || window == 1) return 0; // None or PointerRoot
            while (true)
            {
                if (XQueryTree(display, window, out _, out var parent, out var children, out _) == 0) return 0;
                if (children != 0) XFree(children);
                if (parent == root || parent == 0) return window;
                window = parent;
            }
        }
    }

    public static nint RootWindow()
    {
        lock (Gate) return Display() is var display and not 0 ? XDefaultRootWindow(display) : 0;
    }

    public static string Title(nint window)
    {
        lock (Gate)
        {
            var display = Display();
            var bytes = Property(display, window, "_NET_WM_NAME") ?? Property(display, window, "WM_NAME");
            return bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        }
    }

    public static int ProcessId(nint window)
    {
        lock (Gate)
        {
            if (Property(Display(), window, "_NET_WM_PID") is { Length: >= 4 } pid) return BitConverter.ToInt32(pid);
            try
            {
                var spec = new ClientIdSpec { Client = window, Mask = 1 << 1 }; // XRES_CLIENT_ID_PID_MASK
                if (XResQueryClientIds(Display(), 1, ref spec, out var count, out var ids) != 0) return 0;
                var found = 0;
                for (var i = 0; i < count && found <= 0; i++) found = XResGetClientPid(ids + i * ClientIdValueSize);
                XResClientIdsDestroy(count, ids);
                return Math.Max(found, 0);
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
        }
    }

    // Items of 32-bit format come back as C longs (8 bytes here); the first item is what callers read.
    private static byte[]? Property(nint display, nint window, string name)
    {
        var atom = XInternAtom(display, name, 1);
        if (atom == 0) return null;
        if (XGetWindowProperty(display, window, atom, 0, 4096, 0, 0, out _, out var format, out var items, out _, out var data) != 0 || data == 0)
            return null;
        try
        {
            if (items == 0) return null;
            var length = format == 32 ? (int)items * 8 : format == 16 ? (int)items * 2 : (int)items;
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            return bytes;
        }
        finally
        {
            XFree(data);
        }
    }
}
