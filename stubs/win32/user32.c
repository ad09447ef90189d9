/* Stands in for Windows' user32.dll on X11: the window calls the program makes (foreground window,
 * top-level windows with their titles and processes, extended styles, flashing), answered for the
 * X display's windows. A window handle is the X window id. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *HWND;
typedef int (*WNDENUMPROC)(HWND, intptr_t);

#define GWL_EXSTYLE (-20)
#define WS_EX_NOACTIVATE 0x08000000

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int failed;

/* Xlib's error handler is the process's; it is swapped in only around this library's requests, so
 * a window that went away fails the call instead of ending the process. */
static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }
static int (*previous_handler)(Display *, XErrorEvent *);

static Display *enter(void)
{
    pthread_mutex_lock(&gate);
    if (!display) { XInitThreads(); display = XOpenDisplay(NULL); }
    if (!display) { pthread_mutex_unlock(&gate); return NULL; }
    failed = 0;
    previous_handler = XSetErrorHandler(ignore_error);
    return display;
}

static void leave(void)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&gate);
}

static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom atom = XInternAtom(display, name, True), actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (atom == None) return NULL;
    if (XGetWindowProperty(display, w, atom, 0, 1 << 16, False, type, &actual, &format, count, &after, &data) != Success || !data || !*count)
    {
        if (data) XFree(data);
        *count = 0;
        return NULL;
    }
    return data;
}

static Window foreground(void)
{
    Window root = DefaultRootWindow(display), focus, parent, *children, child;
    unsigned long count;
    unsigned int n;
    int revert, x, y, wx, wy;
    unsigned int mask;
    unsigned char *active = property(root, "_NET_ACTIVE_WINDOW", XA_WINDOW, &count);
    if (active)
    {
        Window w = *(Window *)active;
        XFree(active);
        if (w) return w;
    }
    XGetInputFocus(display, &focus, &revert);
    /* PointerRoot: keys go to the window under the pointer. */
    if (focus == PointerRoot && XQueryPointer(display, root, &focus, &child, &x, &y, &wx, &wy, &mask)) focus = child;
    if (focus == None || focus == PointerRoot) return 0;
    for (;;)
    {
        if (!XQueryTree(display, focus, &root, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == root || parent == None) return focus;
        focus = parent;
    }
}

HWND GetForegroundWindow(void)
{
    if (!enter()) return 0;
    Window w = foreground();
    leave();
    return (HWND)(uintptr_t)w;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    Window w = (Window)(uintptr_t)hwnd;
    if (!enter()) return 0;
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = w;
    event.xclient.message_type = XInternAtom(display, "_NET_ACTIVE_WINDOW", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = 2; /* from a pager: the window manager does not refuse it */
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, DefaultRootWindow(display), False, SubstructureRedirectMask | SubstructureNotifyMask, &event);
    XRaiseWindow(display, w);
    XSetInputFocus(display, w, RevertToParent, CurrentTime);
    leave();
    return !failed;
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t parameter)
{
    Window root, parent, *windows = NULL;
    unsigned int n = 0;
    unsigned long count;
    if (!enter()) return 0;
    /* With a window manager its client list holds the applications' windows; without one they are
     * the root's children. */
    unsigned char *list = property(DefaultRootWindow(display), "_NET_CLIENT_LIST", XA_WINDOW, &count);
    Window *copy;
    if (list) { n = count; copy = malloc(n * sizeof(Window)); memcpy(copy, list, n * sizeof(Window)); XFree(list); }
    else
    {
        XQueryTree(display, DefaultRootWindow(display), &root, &parent, &windows, &n);
        copy = malloc((n ? n : 1) * sizeof(Window));
        if (windows) { memcpy(copy, windows, n * sizeof(Window)); XFree(windows); }
    }
    leave();
    /* The callback calls back into this library, so it runs outside the lock. */
    for (unsigned int i = 0; i < n; i++)
        if (!callback((HWND)(uintptr_t)copy[i], parameter)) break;
    free(copy);
    return 1;
}

BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes attributes;
    if (!enter()) return 0;
    int ok = XGetWindowAttributes(display, (Window)(uintptr_t)hwnd, &attributes);
    leave();
    return ok && !failed && attributes.map_state == IsViewable;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    unsigned long count;
    uint32_t value = 0;
    if (!enter()) return 0;
    unsigned char *data = property((Window)(uintptr_t)hwnd, "_NET_WM_PID", XA_CARDINAL, &count);
    if (data) { value = (uint32_t)*(unsigned long *)data; XFree(data); }
    leave();
    if (pid) *pid = value;
    return value;
}

/* The title as UTF-16, which is what the Unicode calls hand back. */
static int title(HWND hwnd, uint16_t *out, int max)
{
    unsigned long count;
    int length = 0;
    if (!enter()) return 0;
    unsigned char *text = property((Window)(uintptr_t)hwnd, "_NET_WM_NAME", AnyPropertyType, &count);
    if (!text) text = property((Window)(uintptr_t)hwnd, "WM_NAME", AnyPropertyType, &count);
    leave();
    if (!text) return 0;
    for (unsigned long i = 0; i < count;)
    {
        uint32_t c = text[i];
        int extra = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= extra ? 0x3f >> extra : 0x7f;
        for (int k = 1; k <= extra && i + k < count; k++) c = (c << 6) | (text[i + k] & 0x3f);
        i += extra + 1;
        int units = c >= 0x10000 ? 2 : 1;
        if (out && length + units >= max) break;
        if (out && units == 2) { c -= 0x10000; out[length] = 0xd800 | (c >> 10); out[length + 1] = 0xdc00 | (c & 0x3ff); }
        else if (out) out[length] = (uint16_t)c;
        length += units;
    }
    XFree(text);
    if (out && max > 0) out[length] = 0;
    return length;
}

int GetWindowTextLengthW(HWND hwnd) { return title(hwnd, NULL, 0); }
int GetWindowTextLength(HWND hwnd) { return title(hwnd, NULL, 0); }
int GetWindowTextW(HWND hwnd, uint16_t *text, int max) { return max > 0 ? title(hwnd, text, max) : 0; }
int GetWindowText(HWND hwnd, uint16_t *text, int max) { return max > 0 ? title(hwnd, text, max) : 0; }

/* Extended styles are remembered per window; the one X11 has a meaning for is "no activate", which
 * becomes the window manager hint that the window takes no keyboard focus. */
static struct { Window window; int style; } styles[64];

static int *style_slot(Window w)
{
    for (int i = 0; i < 64; i++) if (styles[i].window == w) return &styles[i].style;
    for (int i = 0; i < 64; i++) if (!styles[i].window) { styles[i].window = w; return &styles[i].style; }
    return &styles[63].style;
}

int GetWindowLong(HWND hwnd, int index)
{
    if (index != GWL_EXSTYLE) return 0;
    pthread_mutex_lock(&gate);
    int style = *style_slot((Window)(uintptr_t)hwnd);
    pthread_mutex_unlock(&gate);
    return style;
}

static void set_hints(Window w, long flag, int on, int input)
{
    XWMHints *hints = XGetWMHints(display, w), fresh;
    if (!hints) { memset(&fresh, 0, sizeof fresh); hints = &fresh; }
    if (flag == InputHint) hints->input = input;
    if (on) hints->flags |= flag; else hints->flags &= ~flag;
    XSetWMHints(display, w, hints);
    if (hints != &fresh) XFree(hints);
}

int SetWindowLong(HWND hwnd, int index, int value)
{
    Window w = (Window)(uintptr_t)hwnd;
    if (index != GWL_EXSTYLE || !enter()) return 0;
    int *slot = style_slot(w), old = *slot;
    *slot = value;
    set_hints(w, InputHint, 1, !(value & WS_EX_NOACTIVATE));
    leave();
    return old;
}

/* Flashing is the urgency hint, which panels and window managers show as a window asking for attention. */
BOOL FlashWindow(HWND hwnd, BOOL invert)
{
    Window w = (Window)(uintptr_t)hwnd;
    if (!enter()) return 0;
    XWMHints *hints = XGetWMHints(display, w);
    int was = hints && (hints->flags & XUrgencyHint);
    if (hints) XFree(hints);
    set_hints(w, XUrgencyHint, invert ? !was : 0, 1);
    leave();
    return was;
}

BOOL IsWindow(HWND hwnd)
{
    XWindowAttributes attributes;
    if (!hwnd || !enter()) return 0;
    int ok = XGetWindowAttributes(display, (Window)(uintptr_t)hwnd, &attributes);
    leave();
    return ok && !failed;
}
