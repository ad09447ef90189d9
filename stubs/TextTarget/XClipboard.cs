// Part of TextTarget (the stand-in for the other application): reads the X clipboard as UTF-8 text
// with plain Xlib calls, for the field's Ctrl+V. Avalonia's own clipboard reading gets no text from
// another process here, while other X clients read the same clipboard fine.
using System.Runtime.InteropServices;
using System.Text;

internal static class XClipboard
{
    private const string X = "libX11.so.6";
    private const int SelectionNotify = 31;

    [DllImport(X)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X)] private static extern int XCloseDisplay(nint display);
    [DllImport(X)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X)] private static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, uint width, uint height, uint border, nuint borderColor, nuint background);
    [DllImport(X)] private static extern nint XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport(X)] private static extern int XConvertSelection(nint display, nint selection, nint target, nint property, nint requestor, nint time);
    [DllImport(X)] private static extern int XFlush(nint display);
    [DllImport(X)] private static extern int XCheckTypedWindowEvent(nint display, nint window, int type, byte[] eventReturn);
    [DllImport(X)] private static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length, int delete,
        nint type, out nint actualType, out int actualFormat, out nuint items, out nuint after, out nint data);
    [DllImport(X)] private static extern int XFree(nint data);

    private static nint _registration;

    /// <summary>
    /// Makes the CLIPBOARD atom exist before any Avalonia program starts on this display. Avalonia looks
    /// its atoms up at start-up only if they exist already, so on a fresh X server (where no client has
    /// named the clipboard yet) it keeps CLIPBOARD as None, and its later clipboard writes and reads
    /// silently fail; a desktop session's applications name it long before. The connection stays open,
    /// so the atom outlives a server reset-on-last-client.
    /// </summary>
    public static void Register()
    {
        _registration = XOpenDisplay(0);
        if (_registration != 0) XInternAtom(_registration, "CLIPBOARD", 0);
    }

    /// <summary>The clipboard's text, or null when no one owns it or the owner does not answer within a second.</summary>
    public static string? ReadText()
    {
        var display = XOpenDisplay(0);
        if (display == 0) return null;
        try
        {
            var window = XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
            var property = XInternAtom(display, "TEXTTARGET_PASTE", 0);
            XConvertSelection(display, XInternAtom(display, "CLIPBOARD", 0), XInternAtom(display, "UTF8_STRING", 0), property, window, 0);
            XFlush(display);
            var e = new byte[192];
            for (var i = 0; i < 100; i++)
            {
                if (XCheckTypedWindowEvent(display, window, SelectionNotify, e) != 0)
                {
                    if (BitConverter.ToInt64(e, 56) == 0) return null; // the owner refused
                    XGetWindowProperty(display, window, property, 0, 1 << 24, 1, 0, out _, out _, out var items, out _, out var data);
                    if (data == 0) return null;
                    var bytes = new byte[(int)items];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    XFree(data);
                    return Encoding.UTF8.GetString(bytes);
                }
                Thread.Sleep(10);
            }
            return null;
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}
