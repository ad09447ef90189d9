// Part of the SharpHook stand-in: the libX11 / libXtst (XTest and RECORD) calls the hook and the
// simulator make on this machine's X display.
using System.Runtime.InteropServices;

namespace SharpHook;

internal static unsafe class X11
{
    private const string X = "libX11.so.6";
    private const string Tst = "libXtst.so.6";

    [DllImport(X)] public static extern int XInitThreads();
    [DllImport(X)] public static extern nint XOpenDisplay(nint name);
    [DllImport(X)] public static extern int XCloseDisplay(nint display);
    [DllImport(X)] public static extern int XFlush(nint display);
    [DllImport(X)] public static extern int XSync(nint display, int discard);
    [DllImport(X)] public static extern byte XKeysymToKeycode(nint display, nuint keysym);

    [DllImport(Tst)] public static extern int XTestFakeKeyEvent(nint display, uint keycode, int isPress, nuint delay);

    // RECORD: device events as they happen, including those other clients send through XTest.
    [DllImport(Tst)] public static extern nint XRecordAllocRange();
    [DllImport(Tst)] public static extern nuint XRecordCreateContext(nint display, int flags, nuint* clients, int clientCount, nint* ranges, int rangeCount);
    [DllImport(Tst)] public static extern int XRecordEnableContextAsync(nint display, nuint context, delegate* unmanaged<nint, nint, void> callback, nint closure);
    [DllImport(Tst)] public static extern void XRecordProcessReplies(nint display);
    [DllImport(Tst)] public static extern int XRecordDisableContext(nint display, nuint context);
    [DllImport(Tst)] public static extern int XRecordFreeContext(nint display, nuint context);
    [DllImport(Tst)] public static extern void XRecordFreeData(nint data);
    [DllImport(X)] public static extern int XFree(nint data);

    public const nuint XRecordAllClients = 3;
    // Offsets in XRecordRange and XRecordInterceptData (x86-64), checked against record.h.
    public const int DeviceEventsOffset = 18;
    public const int CategoryOffset = 24;
    public const int DataOffset = 32;

    public const byte KeyPress = 2, KeyRelease = 3, ButtonPress = 4, ButtonRelease = 5;

    private static int _threads;

    /// <summary>The hook and the simulator share Xlib from several threads.</summary>
    public static nint Open()
    {
        if (Interlocked.Exchange(ref _threads, 1) == 0) XInitThreads();
        return XOpenDisplay(0);
    }
}
