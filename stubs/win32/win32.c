/*
 * Stand-in for the Windows desktop: the user32.dll and gdi32.dll entry points that ScanReceiver
 * P/Invokes, for running the program under Mono on Linux. The program's ScanReceiver.exe.config
 * maps both DLL names to this library (libscanreceiver_win32.so); on Windows the mapping is
 * ignored and the real DLLs are used. Only the functions the program calls are here.
 *
 * The desktop is the X display named by DISPLAY:
 *   - a window handle (HWND) is an X window id; top-level windows are the children of the root
 *     window (under a window manager, the client windows, marked with WM_STATE, in its frames),
 *     enumerated top of the stacking order first, as EnumWindows does;
 *   - title from _NET_WM_NAME (UTF-8), else WM_NAME; class from WM_CLASS (its class part);
 *     owning process id from the X-Resource extension, else _NET_WM_PID; visibility from the map
 *     state; bounds from the geometry translated to root coordinates; WS_POPUP for override-
 *     redirect, transient and non-normal (_NET_WM_WINDOW_TYPE) top-level windows;
 *   - the mouse is the X pointer (GetAsyncKeyState for the buttons, WindowFromPoint);
 *   - the root window's events are read by ScanReceiverStub_PumpEvents, which the program's Mono
 *     glue calls in a loop on a background thread of its own (so callbacks into managed code come
 *     from a thread Mono knows, which does not keep the program from exiting);
 *   - WinEvent hooks get EVENT_OBJECT_SHOW (0x8002) when a top-level window is mapped and
 *     EVENT_OBJECT_NAMECHANGE (0x800C) when its title changes; callbacks run on the event-loop
 *     thread (idObject and idChild are 0, idEventThread is the window's process id);
 *   - RegisterHotKey grabs the key on the root window; a key press is handed as WM_HOTKEY
 *     (0x0312, wParam = id, lParam = MAKELPARAM(modifiers, vk)) to the message sink the glue
 *     installs with ScanReceiverStub_SetMessageSink, which posts it to the registering window.
 *     A gesture already registered (here, or grabbed by another X client) is refused with
 *     ERROR_HOTKEY_ALREADY_REGISTERED;
 *   - PrintWindow, GetDC/GetWindowDC and BitBlt copy the window's area of the screen into the
 *     System.Drawing Graphics whose HDC the program passes (under libgdiplus that HDC is the
 *     GpGraphics itself); parts outside the screen stay as they were.
 *
 * Keyboard: SendInput does not type into X. It keeps the stand-in's own keyboard state (what
 * GetKeyState reports; Caps Lock starts from the X display's Lock modifier) and appends one
 * line per key event to the file named by the environment variable SCANRECEIVER_KEYLOG (no file
 * when it is unset). Key codes, VkKeyScanW and MapVirtualKeyW follow the US keyboard layout.
 * Key log format, one event per line, UTF-8:
 *     <down|up> <key> ['<char>'] [scan=0xNN]
 *   key   VK_ name of the virtual key (VK_A, VK_1, VK_RETURN, VK_SHIFT, VK_OEM_MINUS, ...; an
 *         unnamed key is VK_0xNN). A KEYEVENTF_SCANCODE event is named from its scan code.
 *         KEYEVENTF_UNICODE events are named UNICODE.
 *   char  on "down" lines only: the character the key types with the current Shift/Caps Lock
 *         state, or the character of a UNICODE event (U+XXXX for a lone surrogate).
 *   scan  the scan code, for KEYEVENTF_SCANCODE events.
 * Example (Shift+A by scan code, then Enter by virtual key):
 *     down VK_SHIFT scan=0x2a
 *     down VK_A 'A' scan=0x1e
 *     up VK_A scan=0x1e
 *     up VK_SHIFT scan=0x2a
 *     down VK_RETURN
 *     up VK_RETURN
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int32_t LONG;
typedef uint16_t WORD;
typedef uint16_t WCHAR;
typedef int16_t SHORT;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef void *HWND;
typedef void *HDC;
typedef void *HWINEVENTHOOK;

typedef struct { LONG x, y; } POINT;
typedef struct { LONG left, top, right, bottom; } RECT;

typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);
typedef void (*WINEVENTPROC)(HWINEVENTHOOK, DWORD, HWND, LONG, LONG, DWORD, DWORD);
typedef void (*MESSAGESINK)(HWND, UINT, WPARAM, LPARAM);

typedef struct { LONG dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { WORD wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD uMsg; WORD wParamL, wParamH; } HARDWAREINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; HARDWAREINPUT hi; } u; } INPUT;

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004
#define KEYEVENTF_SCANCODE 0x0008

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_POPUP 0x80000000u
#define WS_CHILD 0x40000000u
#define WS_VISIBLE 0x10000000u
#define WS_CAPTION 0x00C00000u
#define WS_SYSMENU 0x00080000u

#define GA_PARENT 1
#define GA_ROOT 2

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_WIN 0x0008

#define WM_HOTKEY 0x0312
#define EVENT_OBJECT_SHOW 0x8002
#define EVENT_OBJECT_NAMECHANGE 0x800C
#define WINEVENT_SKIPOWNPROCESS 0x0002
#define SRCCOPY 0x00CC0020u

#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_PARAMETER 87
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define ERROR_NOT_ENOUGH_MEMORY 8

#define VK_LBUTTON 0x01
#define VK_RBUTTON 0x02
#define VK_MBUTTON 0x04
#define VK_SHIFT 0x10
#define VK_CAPITAL 0x14
#define VK_NUMLOCK 0x90
#define VK_LSHIFT 0xA0
#define VK_RSHIFT 0xA1

/* ---------------------------------------------------------------------------------------- */
/* X connection. One Display, used only under g_lock. Xlib's error handler is process-wide: */
/* ours records errors on our Display and passes any other Display's errors on to the      */
/* handler that was installed before (Mono's).                                               */

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *g_dpy;
static Window g_root;
static int g_xerror;
static XErrorHandler g_prev_handler;
static int g_have_xres;
static Atom a_net_wm_name, a_utf8_string, a_net_wm_pid, a_net_wm_window_type, a_type_normal, a_wm_state;

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == g_dpy)
    {
        g_xerror = e->error_code;
        return 0;
    }
    return g_prev_handler ? g_prev_handler(d, e) : 0;
}

/* Takes the lock and makes sure the display is open; returns 0 (lock released) without one. */
static int x_lock(void)
{
    pthread_mutex_lock(&g_lock);
    XErrorHandler old = XSetErrorHandler(on_x_error);
    if (old != on_x_error)
        g_prev_handler = old;
    if (!g_dpy)
    {
        g_dpy = XOpenDisplay(NULL);
        if (!g_dpy)
        {
            pthread_mutex_unlock(&g_lock);
            return 0;
        }
        g_root = DefaultRootWindow(g_dpy);
        a_net_wm_name = XInternAtom(g_dpy, "_NET_WM_NAME", False);
        a_utf8_string = XInternAtom(g_dpy, "UTF8_STRING", False);
        a_net_wm_pid = XInternAtom(g_dpy, "_NET_WM_PID", False);
        a_net_wm_window_type = XInternAtom(g_dpy, "_NET_WM_WINDOW_TYPE", False);
        a_type_normal = XInternAtom(g_dpy, "_NET_WM_WINDOW_TYPE_NORMAL", False);
        a_wm_state = XInternAtom(g_dpy, "WM_STATE", False);
        int ev, err, major, minor;
        g_have_xres = XResQueryExtension(g_dpy, &ev, &err) && XResQueryVersion(g_dpy, &major, &minor) &&
            (major > 1 || (major == 1 && minor >= 2));
    }
    g_xerror = 0;
    return 1;
}

static void x_unlock(void)
{
    pthread_mutex_unlock(&g_lock);
}

/* Flushes pending requests and reports whether any of them failed since x_lock. */
static int x_failed(void)
{
    XSync(g_dpy, False);
    return g_xerror != 0;
}

static Window to_window(HWND h)
{
    return (Window)(uintptr_t)h;
}

static HWND to_hwnd(Window w)
{
    return (HWND)(uintptr_t)w;
}

/* Event times in the clock Mono's Environment.TickCount reads, as GetTickCount on Windows. */
static uint32_t tick_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint32_t)(ts.tv_sec * 1000u + ts.tv_nsec / 1000000u);
}

/* ---------------------------------------------------------------------------------------- */
/* Window queries (called with the lock held).                                               */

static int get_attributes(Window w, XWindowAttributes *attributes)
{
    return w && XGetWindowAttributes(g_dpy, w, attributes) != 0;
}

static Window get_parent(Window w)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!XQueryTree(g_dpy, w, &root, &parent, &children, &count))
        return 0;
    if (children)
        XFree(children);
    return parent;
}

/* Children bottom-to-top as X lists them; the caller frees the array with XFree. */
static Window *get_children(Window w, unsigned int *count)
{
    Window root, parent, *children = NULL;
    *count = 0;
    if (!XQueryTree(g_dpy, w, &root, &parent, &children, count))
    {
        *count = 0;
        return NULL;
    }
    return children;
}

static int has_wm_state(Window w)
{
    Atom type = None;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    int found = XGetWindowProperty(g_dpy, w, a_wm_state, 0, 0, False, AnyPropertyType, &type, &format, &items,
        &after, &data) == Success && type != None;
    if (data)
        XFree(data);
    return found;
}

static Window find_client(Window w, int depth)
{
    if (has_wm_state(w))
        return w;
    if (depth >= 4)
        return 0;
    unsigned int count = 0;
    Window *children = get_children(w, &count), found = 0;
    for (unsigned int i = count; i-- > 0 && !found;)
        found = find_client(children[i], depth + 1);
    if (children)
        XFree(children);
    return found;
}

/* A window manager puts each application window (the client, marked with WM_STATE) into a frame
   of its own, a child of the root. The client stands for its frame as the top-level window, as
   an application's window does on Windows; a root child with no client (no window manager, or
   an override-redirect popup) is its own top-level window. */
static Window top_level_of(Window root_child)
{
    Window client = find_client(root_child, 0);
    return client ? client : root_child;
}

static int is_top_level(Window w)
{
    return get_parent(w) == g_root || has_wm_state(w);
}

static void latin1_to_utf8(const unsigned char *in, size_t length, char **out)
{
    char *buffer = malloc(length * 2 + 1), *p = buffer;
    if (!buffer)
        return;
    for (size_t i = 0; i < length; i++)
    {
        if (in[i] < 0x80)
            *p++ = (char)in[i];
        else
        {
            *p++ = (char)(0xC0 | (in[i] >> 6));
            *p++ = (char)(0x80 | (in[i] & 0x3F));
        }
    }
    *p = 0;
    *out = buffer;
}

/* The window title as malloc'd UTF-8, or NULL. */
static char *get_title(Window w)
{
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    char *title = NULL;
    if (XGetWindowProperty(g_dpy, w, a_net_wm_name, 0, 65536, False, a_utf8_string, &type, &format, &items, &after,
            &data) == Success && data && type == a_utf8_string && format == 8)
    {
        title = strndup((const char *)data, items);
    }
    if (data)
        XFree(data);
    if (title)
        return title;

    XTextProperty property;
    if (!XGetWMName(g_dpy, w, &property) || !property.value)
        return NULL;
    if (property.encoding == XA_STRING && property.format == 8)
        latin1_to_utf8(property.value, property.nitems, &title);
    else if (property.encoding == a_utf8_string && property.format == 8)
        title = strndup((const char *)property.value, property.nitems);
    else
    {
        char **list = NULL;
        int count = 0;
        if (Xutf8TextPropertyToTextList(g_dpy, &property, &list, &count) >= Success && count > 0 && list)
            title = strdup(list[0]);
        if (list)
            XFreeStringList(list);
    }
    XFree(property.value);
    return title;
}

static char *get_class(Window w)
{
    XClassHint hint = { 0 };
    char *name = NULL;
    if (XGetClassHint(g_dpy, w, &hint))
        name = strdup(hint.res_class ? hint.res_class : (hint.res_name ? hint.res_name : ""));
    if (hint.res_name)
        XFree(hint.res_name);
    if (hint.res_class)
        XFree(hint.res_class);
    return name;
}

static DWORD get_pid(Window w)
{
    DWORD pid = 0;
    if (g_have_xres)
    {
        XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
        long count = 0;
        XResClientIdValue *values = NULL;
        if (XResQueryClientIds(g_dpy, 1, &spec, &count, &values) == Success)
        {
            for (long i = 0; i < count && !pid; i++)
            {
                pid_t value = XResGetClientPid(&values[i]);
                if (value > 0)
                    pid = (DWORD)value;
            }
            XResClientIdsDestroy(count, values);
        }
    }
    if (!pid)
    {
        Atom type;
        int format;
        unsigned long items, after;
        unsigned char *data = NULL;
        if (XGetWindowProperty(g_dpy, w, a_net_wm_pid, 0, 1, False, XA_CARDINAL, &type, &format, &items, &after,
                &data) == Success && data && items == 1 && format == 32)
            pid = (DWORD)*(unsigned long *)data;
        if (data)
            XFree(data);
    }
    return pid;
}

static int get_rect(Window w, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!get_attributes(w, &attributes))
        return 0;
    if (!XTranslateCoordinates(g_dpy, w, g_root, 0, 0, &x, &y, &child))
        return 0;
    rect->left = x - attributes.border_width;
    rect->top = y - attributes.border_width;
    rect->right = rect->left + attributes.width + 2 * attributes.border_width;
    rect->bottom = rect->top + attributes.height + 2 * attributes.border_width;
    return 1;
}

static int is_popup(Window w, const XWindowAttributes *attributes)
{
    if (attributes->override_redirect)
        return 1;
    Window owner = 0;
    if (XGetTransientForHint(g_dpy, w, &owner) && owner)
        return 1;
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    int popup = 0;
    if (XGetWindowProperty(g_dpy, w, a_net_wm_window_type, 0, 1, False, XA_ATOM, &type, &format, &items, &after,
            &data) == Success && data && items >= 1 && format == 32)
        popup = *(Atom *)data != a_type_normal;
    if (data)
        XFree(data);
    return popup;
}

/* UTF-8 to UTF-16; returns the number of code units written (or needed, when out is NULL). */
static int utf8_to_utf16(const char *in, WCHAR *out, int capacity)
{
    const unsigned char *s = (const unsigned char *)in;
    int n = 0;
    while (*s)
    {
        uint32_t c;
        int extra;
        if (*s < 0x80) { c = *s; extra = 0; }
        else if ((*s & 0xE0) == 0xC0) { c = *s & 0x1F; extra = 1; }
        else if ((*s & 0xF0) == 0xE0) { c = *s & 0x0F; extra = 2; }
        else if ((*s & 0xF8) == 0xF0) { c = *s & 0x07; extra = 3; }
        else { c = 0xFFFD; extra = 0; }
        s++;
        for (int i = 0; i < extra; i++)
        {
            if ((*s & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = (c << 6) | (*s++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (out && n + 2 <= capacity)
            {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            else if (out)
                break;
            n += 2;
        }
        else
        {
            if (out && n + 1 > capacity)
                break;
            if (out)
                out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

/* Copies text into a Windows-style buffer of max units (NUL included); returns units copied. */
static int copy_text(const char *text, WCHAR *buffer, int max)
{
    if (!buffer || max <= 0)
        return 0;
    int n = text ? utf8_to_utf16(text, buffer, max - 1) : 0;
    buffer[n] = 0;
    return n;
}

/* ---------------------------------------------------------------------------------------- */
/* user32: windows                                                                            */

EXPORT BOOL SetProcessDPIAware(void)
{
    return 1;
}

static BOOL enumerate(Window parent, int recursive, WNDENUMPROC callback, LPARAM parameter)
{
    if (!callback || !x_lock())
        return 0;
    if (!parent)
        parent = g_root;
    unsigned int count = 0;
    Window *children = get_children(parent, &count);
    Window *list = count ? malloc(sizeof(Window) * count) : NULL;
    for (unsigned int i = 0; list && i < count; i++)
        list[i] = parent == g_root ? top_level_of(children[count - 1 - i]) : children[count - 1 - i];
    if (children)
        XFree(children);
    x_unlock();
    BOOL result = 1;
    for (unsigned int i = 0; list && i < count; i++)
    {
        if (!callback(to_hwnd(list[i]), parameter))
        {
            result = 0;
            break;
        }
        if (recursive && !enumerate(list[i], 1, callback, parameter))
        {
            result = 0;
            break;
        }
    }
    free(list);
    return result;
}

EXPORT BOOL EnumWindows(WNDENUMPROC callback, LPARAM parameter)
{
    return enumerate(0, 0, callback, parameter);
}

/* Like Windows, every descendant is enumerated, not only the direct children. */
EXPORT BOOL EnumChildWindows(HWND parent, WNDENUMPROC callback, LPARAM parameter)
{
    return enumerate(to_window(parent), parent != NULL, callback, parameter);
}

EXPORT int GetWindowTextLengthW(HWND hwnd)
{
    if (!x_lock())
        return 0;
    char *title = get_title(to_window(hwnd));
    x_unlock();
    int n = title ? utf8_to_utf16(title, NULL, 0) : 0;
    free(title);
    return n;
}

EXPORT int GetWindowTextW(HWND hwnd, WCHAR *buffer, int max)
{
    if (!x_lock())
        return copy_text(NULL, buffer, max);
    char *title = get_title(to_window(hwnd));
    x_unlock();
    int n = copy_text(title, buffer, max);
    free(title);
    return n;
}

EXPORT int GetClassNameW(HWND hwnd, WCHAR *buffer, int max)
{
    if (!x_lock())
        return 0;
    char *name = get_class(to_window(hwnd));
    x_unlock();
    int n = name ? copy_text(name, buffer, max) : 0;
    if (!name)
        errno = ERROR_INVALID_WINDOW_HANDLE;
    free(name);
    return n;
}

/* The thread id returned is the process id: X knows no threads. */
EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *process_id)
{
    DWORD pid = 0;
    if (x_lock())
    {
        XWindowAttributes attributes;
        if (get_attributes(to_window(hwnd), &attributes))
            pid = get_pid(to_window(hwnd));
        x_unlock();
    }
    if (process_id)
        *process_id = pid;
    return pid;
}

EXPORT BOOL IsWindow(HWND hwnd)
{
    if (!x_lock())
        return 0;
    XWindowAttributes attributes;
    BOOL result = get_attributes(to_window(hwnd), &attributes);
    x_unlock();
    return result;
}

/* Visible as on Windows: the window and all its ancestors are shown (X: viewable). */
EXPORT BOOL IsWindowVisible(HWND hwnd)
{
    if (!x_lock())
        return 0;
    XWindowAttributes attributes;
    BOOL result = get_attributes(to_window(hwnd), &attributes) && attributes.map_state == IsViewable;
    x_unlock();
    return result;
}

EXPORT LONG GetWindowLongW(HWND hwnd, int index)
{
    if (!x_lock())
        return 0;
    Window w = to_window(hwnd);
    XWindowAttributes attributes;
    uint32_t style = 0;
    if (!get_attributes(w, &attributes))
        errno = ERROR_INVALID_WINDOW_HANDLE;
    else if (index == GWL_STYLE)
    {
        if (attributes.map_state != IsUnmapped)
            style |= WS_VISIBLE;
        if (!is_top_level(w))
            style |= WS_CHILD;
        else if (is_popup(w, &attributes))
            style |= WS_POPUP;
        else
            style |= WS_CAPTION | WS_SYSMENU;
    }
    x_unlock();
    return (LONG)style;
}

EXPORT BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    if (!rect || !x_lock())
        return 0;
    BOOL result = get_rect(to_window(hwnd), rect);
    x_unlock();
    if (!result)
        errno = ERROR_INVALID_WINDOW_HANDLE;
    return result;
}

/* GA_PARENT and GA_ROOT; the root window (the desktop) has no ancestor. */
EXPORT HWND GetAncestor(HWND hwnd, UINT flags)
{
    if ((flags != GA_PARENT && flags != GA_ROOT) || !x_lock())
        return NULL;
    Window w = to_window(hwnd), result = 0;
    XWindowAttributes attributes;
    if (w != g_root && get_attributes(w, &attributes))
    {
        Window parent = get_parent(w);
        if (flags == GA_PARENT)
            result = has_wm_state(w) ? g_root : parent;
        else
        {
            result = w;
            while (parent && parent != g_root && !has_wm_state(result))
            {
                result = parent;
                parent = get_parent(parent);
            }
            if (parent == g_root)
                result = top_level_of(result);
        }
    }
    x_unlock();
    return to_hwnd(result);
}

/* The deepest mapped window under the point (the root window where there is none). */
EXPORT HWND WindowFromPoint(POINT point)
{
    if (!x_lock())
        return NULL;
    Window current = g_root, child = 0;
    int x, y;
    while (XTranslateCoordinates(g_dpy, g_root, current, point.x, point.y, &x, &y, &child) && child)
        current = child;
    x_unlock();
    return to_hwnd(current);
}

/* ---------------------------------------------------------------------------------------- */
/* Keyboard: US layout tables, the stand-in's key state and the key log.                      */

typedef struct { WORD vk; WORD scan; char plain; char shifted; KeySym keysym; const char *name; } KEYINFO;

static const KEYINFO g_keys[] = {
    { 0x08, 0x0E, 0, 0, XK_BackSpace, "VK_BACK" },
    { 0x09, 0x0F, '\t', 0, XK_Tab, "VK_TAB" },
    { 0x0D, 0x1C, 0, 0, XK_Return, "VK_RETURN" },
    { 0x10, 0x2A, 0, 0, XK_Shift_L, "VK_SHIFT" },
    { 0x11, 0x1D, 0, 0, XK_Control_L, "VK_CONTROL" },
    { 0x12, 0x38, 0, 0, XK_Alt_L, "VK_MENU" },
    { 0x13, 0x00, 0, 0, XK_Pause, "VK_PAUSE" },
    { 0x14, 0x3A, 0, 0, XK_Caps_Lock, "VK_CAPITAL" },
    { 0x1B, 0x01, 0, 0, XK_Escape, "VK_ESCAPE" },
    { 0x20, 0x39, ' ', ' ', XK_space, "VK_SPACE" },
    { 0x21, 0x00, 0, 0, XK_Prior, "VK_PRIOR" },
    { 0x22, 0x00, 0, 0, XK_Next, "VK_NEXT" },
    { 0x23, 0x00, 0, 0, XK_End, "VK_END" },
    { 0x24, 0x00, 0, 0, XK_Home, "VK_HOME" },
    { 0x25, 0x00, 0, 0, XK_Left, "VK_LEFT" },
    { 0x26, 0x00, 0, 0, XK_Up, "VK_UP" },
    { 0x27, 0x00, 0, 0, XK_Right, "VK_RIGHT" },
    { 0x28, 0x00, 0, 0, XK_Down, "VK_DOWN" },
    { 0x2C, 0x00, 0, 0, XK_Print, "VK_SNAPSHOT" },
    { 0x2D, 0x00, 0, 0, XK_Insert, "VK_INSERT" },
    { 0x2E, 0x00, 0, 0, XK_Delete, "VK_DELETE" },
    { 0x30, 0x0B, '0', ')', XK_0, "VK_0" },
    { 0x31, 0x02, '1', '!', XK_1, "VK_1" },
    { 0x32, 0x03, '2', '@', XK_2, "VK_2" },
    { 0x33, 0x04, '3', '#', XK_3, "VK_3" },
    { 0x34, 0x05, '4', '$', XK_4, "VK_4" },
    { 0x35, 0x06, '5', '%', XK_5, "VK_5" },
    { 0x36, 0x07, '6', '^', XK_6, "VK_6" },
    { 0x37, 0x08, '7', '&', XK_7, "VK_7" },
    { 0x38, 0x09, '8', '*', XK_8, "VK_8" },
    { 0x39, 0x0A, '9', '(', XK_9, "VK_9" },
    { 0x41, 0x1E, 'a', 'A', XK_a, "VK_A" }, { 0x42, 0x30, 'b', 'B', XK_b, "VK_B" },
    { 0x43, 0x2E, 'c', 'C', XK_c, "VK_C" }, { 0x44, 0x20, 'd', 'D', XK_d, "VK_D" },
    { 0x45, 0x12, 'e', 'E', XK_e, "VK_E" }, { 0x46, 0x21, 'f', 'F', XK_f, "VK_F" },
    { 0x47, 0x22, 'g', 'G', XK_g, "VK_G" }, { 0x48, 0x23, 'h', 'H', XK_h, "VK_H" },
    { 0x49, 0x17, 'i', 'I', XK_i, "VK_I" }, { 0x4A, 0x24, 'j', 'J', XK_j, "VK_J" },
    { 0x4B, 0x25, 'k', 'K', XK_k, "VK_K" }, { 0x4C, 0x26, 'l', 'L', XK_l, "VK_L" },
    { 0x4D, 0x32, 'm', 'M', XK_m, "VK_M" }, { 0x4E, 0x31, 'n', 'N', XK_n, "VK_N" },
    { 0x4F, 0x18, 'o', 'O', XK_o, "VK_O" }, { 0x50, 0x19, 'p', 'P', XK_p, "VK_P" },
    { 0x51, 0x10, 'q', 'Q', XK_q, "VK_Q" }, { 0x52, 0x13, 'r', 'R', XK_r, "VK_R" },
    { 0x53, 0x1F, 's', 'S', XK_s, "VK_S" }, { 0x54, 0x14, 't', 'T', XK_t, "VK_T" },
    { 0x55, 0x16, 'u', 'U', XK_u, "VK_U" }, { 0x56, 0x2F, 'v', 'V', XK_v, "VK_V" },
    { 0x57, 0x11, 'w', 'W', XK_w, "VK_W" }, { 0x58, 0x2D, 'x', 'X', XK_x, "VK_X" },
    { 0x59, 0x15, 'y', 'Y', XK_y, "VK_Y" }, { 0x5A, 0x2C, 'z', 'Z', XK_z, "VK_Z" },
    { 0x5B, 0x00, 0, 0, XK_Super_L, "VK_LWIN" },
    { 0x60, 0x52, '0', 0, XK_KP_0, "VK_NUMPAD0" }, { 0x61, 0x4F, '1', 0, XK_KP_1, "VK_NUMPAD1" },
    { 0x62, 0x50, '2', 0, XK_KP_2, "VK_NUMPAD2" }, { 0x63, 0x51, '3', 0, XK_KP_3, "VK_NUMPAD3" },
    { 0x64, 0x4B, '4', 0, XK_KP_4, "VK_NUMPAD4" }, { 0x65, 0x4C, '5', 0, XK_KP_5, "VK_NUMPAD5" },
    { 0x66, 0x4D, '6', 0, XK_KP_6, "VK_NUMPAD6" }, { 0x67, 0x47, '7', 0, XK_KP_7, "VK_NUMPAD7" },
    { 0x68, 0x48, '8', 0, XK_KP_8, "VK_NUMPAD8" }, { 0x69, 0x49, '9', 0, XK_KP_9, "VK_NUMPAD9" },
    { 0x6A, 0x37, '*', 0, XK_KP_Multiply, "VK_MULTIPLY" }, { 0x6B, 0x4E, '+', 0, XK_KP_Add, "VK_ADD" },
    { 0x6D, 0x4A, '-', 0, XK_KP_Subtract, "VK_SUBTRACT" }, { 0x6E, 0x53, '.', 0, XK_KP_Decimal, "VK_DECIMAL" },
    { 0x6F, 0x00, '/', 0, XK_KP_Divide, "VK_DIVIDE" },
    { 0x70, 0x3B, 0, 0, XK_F1, "VK_F1" }, { 0x71, 0x3C, 0, 0, XK_F2, "VK_F2" },
    { 0x72, 0x3D, 0, 0, XK_F3, "VK_F3" }, { 0x73, 0x3E, 0, 0, XK_F4, "VK_F4" },
    { 0x74, 0x3F, 0, 0, XK_F5, "VK_F5" }, { 0x75, 0x40, 0, 0, XK_F6, "VK_F6" },
    { 0x76, 0x41, 0, 0, XK_F7, "VK_F7" }, { 0x77, 0x42, 0, 0, XK_F8, "VK_F8" },
    { 0x78, 0x43, 0, 0, XK_F9, "VK_F9" }, { 0x79, 0x44, 0, 0, XK_F10, "VK_F10" },
    { 0x7A, 0x57, 0, 0, XK_F11, "VK_F11" }, { 0x7B, 0x58, 0, 0, XK_F12, "VK_F12" },
    { 0x90, 0x45, 0, 0, XK_Num_Lock, "VK_NUMLOCK" },
    { 0xA0, 0x2A, 0, 0, XK_Shift_L, "VK_LSHIFT" }, { 0xA1, 0x36, 0, 0, XK_Shift_R, "VK_RSHIFT" },
    { 0xA2, 0x1D, 0, 0, XK_Control_L, "VK_LCONTROL" }, { 0xA4, 0x38, 0, 0, XK_Alt_L, "VK_LMENU" },
    { 0xBA, 0x27, ';', ':', XK_semicolon, "VK_OEM_1" },
    { 0xBB, 0x0D, '=', '+', XK_equal, "VK_OEM_PLUS" },
    { 0xBC, 0x33, ',', '<', XK_comma, "VK_OEM_COMMA" },
    { 0xBD, 0x0C, '-', '_', XK_minus, "VK_OEM_MINUS" },
    { 0xBE, 0x34, '.', '>', XK_period, "VK_OEM_PERIOD" },
    { 0xBF, 0x35, '/', '?', XK_slash, "VK_OEM_2" },
    { 0xC0, 0x29, '`', '~', XK_grave, "VK_OEM_3" },
    { 0xDB, 0x1A, '[', '{', XK_bracketleft, "VK_OEM_4" },
    { 0xDC, 0x2B, '\\', '|', XK_backslash, "VK_OEM_5" },
    { 0xDD, 0x1B, ']', '}', XK_bracketright, "VK_OEM_6" },
    { 0xDE, 0x28, '\'', '"', XK_apostrophe, "VK_OEM_7" },
};
#define KEY_COUNT (sizeof(g_keys) / sizeof(g_keys[0]))

static const KEYINFO *key_by_vk(UINT vk)
{
    for (size_t i = 0; i < KEY_COUNT; i++)
        if (g_keys[i].vk == vk)
            return &g_keys[i];
    return NULL;
}

/* The first entry with the scan code, so 0x2A gives VK_SHIFT as MAPVK_VSC_TO_VK does. */
static const KEYINFO *key_by_scan(UINT scan)
{
    for (size_t i = 0; scan && i < KEY_COUNT; i++)
        if (g_keys[i].scan == scan)
            return &g_keys[i];
    return NULL;
}

/* Keys the program holds down through SendInput, and the Caps Lock toggle. */
static pthread_mutex_t g_key_lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char g_down[256];
static int g_caps_known, g_caps_on;

static int caps_on_locked(void)
{
    if (!g_caps_known && x_lock())
    {
        Window root, child;
        int rx, ry, x, y;
        unsigned int mask = 0;
        if (XQueryPointer(g_dpy, g_root, &root, &child, &rx, &ry, &x, &y, &mask))
            g_caps_on = (mask & LockMask) != 0;
        g_caps_known = 1;
        x_unlock();
    }
    return g_caps_on;
}

/* Windows' US layout: low byte the virtual key, high byte 1 when Shift is needed; -1 if none. */
EXPORT SHORT VkKeyScanW(WCHAR ch)
{
    if (ch == '\r')
        return 0x0D;
    if (ch == '\n')
        return 0x20D; /* Ctrl+Enter */
    if (ch == '\b')
        return 0x08;
    if (ch >= 1 && ch <= 26 && ch != '\t')
        return (SHORT)(0x200 | ('A' + ch - 1)); /* Ctrl+letter */
    if (ch >= 0x1B && ch <= 0x1D)
        return (SHORT)(0x200 | (0xDB + ch - 0x1B)); /* Ctrl+[ \ ] */
    for (size_t i = 0; i < KEY_COUNT; i++)
    {
        const KEYINFO *k = &g_keys[i];
        if (k->vk >= 0x60 && k->vk <= 0x6F)
            continue; /* the main keyboard's key is the one VkKeyScan names */
        if (k->plain && k->plain == ch)
            return (SHORT)k->vk;
        if (k->shifted && k->shifted == ch)
            return (SHORT)(0x100 | k->vk);
    }
    return -1;
}

/* MAPVK_VK_TO_VSC (0) and MAPVK_VSC_TO_VK (1); other map types give 0. */
EXPORT UINT MapVirtualKeyW(UINT code, UINT map_type)
{
    const KEYINFO *k;
    if (map_type == 0)
        return (k = key_by_vk(code)) ? k->scan : 0;
    if (map_type == 1)
        return (k = key_by_scan(code)) ? k->vk : 0;
    return 0;
}

/* High bit: down (among the keys sent through SendInput); low bit: toggled (Caps Lock). */
EXPORT SHORT GetKeyState(int vk)
{
    pthread_mutex_lock(&g_key_lock);
    SHORT state = 0;
    if (vk >= 0 && vk < 256 && g_down[vk])
        state |= (SHORT)0x8000;
    if (vk == VK_CAPITAL && caps_on_locked())
        state |= 1;
    pthread_mutex_unlock(&g_key_lock);
    return state;
}

/* Mouse buttons from the X pointer; keyboard keys as GetKeyState reports them. */
EXPORT SHORT GetAsyncKeyState(int vk)
{
    unsigned int button = vk == VK_LBUTTON ? Button1Mask : vk == VK_RBUTTON ? Button3Mask : vk == VK_MBUTTON ? Button2Mask : 0;
    if (!button)
        return (SHORT)(GetKeyState(vk) & 0x8000);
    SHORT state = 0;
    if (x_lock())
    {
        Window root, child;
        int rx, ry, x, y;
        unsigned int mask = 0;
        if (XQueryPointer(g_dpy, g_root, &root, &child, &rx, &ry, &x, &y, &mask) && (mask & button))
            state = (SHORT)0x8000;
        x_unlock();
    }
    return state;
}

static void put_utf8(FILE *file, uint32_t c)
{
    if (c < 0x80)
        fputc((int)c, file);
    else if (c < 0x800)
        fprintf(file, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
    else
        fprintf(file, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
}

static WCHAR g_pending_high; /* high surrogate of a UNICODE pair waiting for its low half */

static void log_key_event(FILE *file, const KEYBDINPUT *ki)
{
    int up = (ki->dwFlags & KEYEVENTF_KEYUP) != 0;
    if (ki->dwFlags & KEYEVENTF_UNICODE)
    {
        WCHAR c = ki->wScan;
        fprintf(file, "%s UNICODE", up ? "up" : "down");
        if (!up)
        {
            if (c >= 0xD800 && c < 0xDC00)
            {
                g_pending_high = c;
                fprintf(file, " U+%04X", c);
            }
            else if (c >= 0xDC00 && c < 0xE000)
            {
                if (g_pending_high)
                    fprintf(file, " U+%04X (U+%X)", c, 0x10000 + ((g_pending_high - 0xD800) << 10) + (c - 0xDC00));
                else
                    fprintf(file, " U+%04X", c);
                g_pending_high = 0;
            }
            else
            {
                fputs(" '", file);
                put_utf8(file, c);
                fputc('\'', file);
            }
        }
        fputc('\n', file);
        return;
    }

    const KEYINFO *k = (ki->dwFlags & KEYEVENTF_SCANCODE) ? key_by_scan(ki->wScan) : key_by_vk(ki->wVk);
    UINT vk = k ? k->vk : ki->wVk;
    if (k)
        fprintf(file, "%s %s", up ? "up" : "down", k->name);
    else
        fprintf(file, "%s VK_0x%02X", up ? "up" : "down", vk);
    if (!up && k && k->plain && k->plain != '\t')
    {
        int shift = g_down[VK_SHIFT] || g_down[VK_LSHIFT] || g_down[VK_RSHIFT];
        char c = k->plain;
        if (k->plain >= 'a' && k->plain <= 'z')
            c = (shift != caps_on_locked()) ? k->shifted : k->plain;
        else if (shift && k->shifted)
            c = k->shifted;
        fprintf(file, " '%c'", c);
    }
    if (ki->dwFlags & KEYEVENTF_SCANCODE)
        fprintf(file, " scan=0x%02x", ki->wScan);
    fputc('\n', file);
}

static void track_key_event(const KEYBDINPUT *ki)
{
    if (ki->dwFlags & KEYEVENTF_UNICODE)
        return;
    const KEYINFO *k = (ki->dwFlags & KEYEVENTF_SCANCODE) ? key_by_scan(ki->wScan) : key_by_vk(ki->wVk);
    UINT vk = k ? k->vk : ki->wVk;
    if (vk > 255)
        return;
    int up = (ki->dwFlags & KEYEVENTF_KEYUP) != 0;
    if (!up && vk == VK_CAPITAL && !g_down[vk])
        g_caps_on = !caps_on_locked();
    g_down[vk] = !up;
    if (vk == VK_LSHIFT || vk == VK_RSHIFT)
        g_down[VK_SHIFT] = g_down[VK_LSHIFT] || g_down[VK_RSHIFT];
}

/* Keyboard events are logged and tracked; mouse and hardware events are accepted unlogged. */
EXPORT UINT SendInput(UINT count, INPUT *inputs, int size)
{
    if (!inputs || size != (int)sizeof(INPUT))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    pthread_mutex_lock(&g_key_lock);
    const char *path = getenv("SCANRECEIVER_KEYLOG");
    FILE *file = (path && *path) ? fopen(path, "a") : NULL;
    for (UINT i = 0; i < count; i++)
    {
        if (inputs[i].type != INPUT_KEYBOARD)
            continue;
        if (file)
            log_key_event(file, &inputs[i].u.ki);
        track_key_event(&inputs[i].u.ki);
    }
    if (file)
        fclose(file);
    pthread_mutex_unlock(&g_key_lock);
    return count;
}

/* ---------------------------------------------------------------------------------------- */
/* WinEvent hooks and hotkeys, fed by one background thread that reads the root's events.    */

typedef struct { int used; DWORD min, max; WINEVENTPROC proc; DWORD pid; DWORD flags; } HOOK;
typedef struct { int used; HWND hwnd; int id; UINT modifiers; UINT vk; KeyCode keycode; unsigned int mask; } HOTKEY;
typedef struct { int kind; WINEVENTPROC proc; HWINEVENTHOOK hook; DWORD event; HWND hwnd; DWORD pid; UINT id; LPARAM lparam; } DISPATCH;

#define MAX_HOOKS 64
#define MAX_HOTKEYS 64
#define MAX_DISPATCH 256

static HOOK g_hooks[MAX_HOOKS];
static HOTKEY g_hotkeys[MAX_HOTKEYS];
static MESSAGESINK g_sink;
static int g_watching;
static int g_numlock_known;
static unsigned int g_numlock_mask;

/* Called with the lock held: the modifier bit Num Lock sets. */
static unsigned int numlock_mask(void)
{
    if (!g_numlock_known)
    {
        XModifierKeymap *map = XGetModifierMapping(g_dpy);
        KeyCode numlock = XKeysymToKeycode(g_dpy, XK_Num_Lock);
        for (int m = 0; map && numlock && m < 8; m++)
            for (int k = 0; k < map->max_keypermod; k++)
                if (map->modifiermap[m * map->max_keypermod + k] == numlock)
                    g_numlock_mask = 1u << m;
        if (map)
            XFreeModifiermap(map);
        g_numlock_known = 1;
    }
    return g_numlock_mask;
}

/* Lock-key combinations grabbed with each hotkey, so Caps Lock or Num Lock don't hide it. */
static unsigned int lock_variant(int i)
{
    return (i & 1 ? LockMask : 0) | (i & 2 ? numlock_mask() : 0);
}

static void select_top_level(Window w)
{
    XSelectInput(g_dpy, w, PropertyChangeMask);
}

/* Called with the lock held: watches the root for new, shown and renamed top-level windows. */
static void watch_root(void)
{
    XSelectInput(g_dpy, g_root, SubstructureNotifyMask);
    unsigned int count = 0;
    Window *children = get_children(g_root, &count);
    for (unsigned int i = 0; i < count; i++)
        select_top_level(top_level_of(children[i]));
    if (children)
        XFree(children);
    XSync(g_dpy, False);
    g_xerror = 0;
}

static DISPATCH g_pending[MAX_DISPATCH];

/* Not a Windows function: reads the root window's events and dispatches them to the WinEvent
   hooks and, as WM_HOTKEY, to the message sink; waits up to timeout_ms when there are none. The
   program's Mono glue calls it over and over from one background thread, so each call returns to
   managed code (where Mono can stop the thread at exit). Returns 0 when there is no display. */
EXPORT BOOL ScanReceiverStub_PumpEvents(int timeout_ms)
{
    if (!x_lock())
        return 0;
    if (!g_watching)
    {
        watch_root();
        g_watching = 1;
    }
    int n = 0;
    DISPATCH *pending = g_pending;
    while (XPending(g_dpy) && n < MAX_DISPATCH - MAX_HOOKS)
    {
        XEvent event;
        XNextEvent(g_dpy, &event);
        Window w = 0;
        DWORD win_event = 0;
        if (event.type == CreateNotify && event.xcreatewindow.parent == g_root)
            select_top_level(event.xcreatewindow.window);
        else if (event.type == MapNotify && event.xmap.event == g_root)
        {
            w = top_level_of(event.xmap.window);
            select_top_level(w);
            win_event = EVENT_OBJECT_SHOW;
        }
        else if (event.type == PropertyNotify && event.xproperty.state == PropertyNewValue &&
            (event.xproperty.atom == XA_WM_NAME || event.xproperty.atom == a_net_wm_name))
        {
            w = event.xproperty.window;
            win_event = EVENT_OBJECT_NAMECHANGE;
        }
        else if (event.type == KeyPress)
        {
            unsigned int mask = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < MAX_HOTKEYS; i++)
            {
                HOTKEY *h = &g_hotkeys[i];
                if (h->used && h->keycode == event.xkey.keycode && h->mask == mask)
                {
                    pending[n].kind = 2;
                    pending[n].hwnd = h->hwnd;
                    pending[n].id = (UINT)h->id;
                    pending[n].lparam = (LPARAM)((h->vk << 16) | (h->modifiers & 0xF));
                    n++;
                    break;
                }
            }
        }
        if (!win_event)
            continue;
        DWORD pid = get_pid(w);
        for (int i = 0; i < MAX_HOOKS; i++)
        {
            HOOK *hook = &g_hooks[i];
            if (!hook->used || win_event < hook->min || win_event > hook->max)
                continue;
            if (hook->pid && hook->pid != pid)
                continue;
            if ((hook->flags & WINEVENT_SKIPOWNPROCESS) && pid == (DWORD)getpid())
                continue;
            pending[n].kind = 1;
            pending[n].proc = hook->proc;
            pending[n].hook = (HWINEVENTHOOK)(uintptr_t)(i + 1);
            pending[n].event = win_event;
            pending[n].hwnd = to_hwnd(w);
            pending[n].pid = pid;
            n++;
        }
    }
    MESSAGESINK sink = g_sink;
    int fd = ConnectionNumber(g_dpy);
    x_unlock();

    /* Only the pumping thread touches g_pending, so it is read without the lock. */
    for (int i = 0; i < n; i++)
    {
        if (pending[i].kind == 1)
            pending[i].proc(pending[i].hook, pending[i].event, pending[i].hwnd, 0, 0, pending[i].pid, tick_ms());
        else if (sink)
            sink(pending[i].hwnd, WM_HOTKEY, pending[i].id, pending[i].lparam);
    }
    if (n == 0 && timeout_ms > 0)
    {
        /* Events another thread's request already read into Xlib's queue are seen on the next
           call at the latest. */
        struct pollfd p = { fd, POLLIN, 0 };
        poll(&p, 1, timeout_ms);
    }
    return 1;
}

EXPORT HWINEVENTHOOK SetWinEventHook(DWORD event_min, DWORD event_max, void *module, WINEVENTPROC proc,
    DWORD process_id, DWORD thread_id, DWORD flags)
{
    (void)module;
    (void)thread_id;
    if (!proc || event_min > event_max || !x_lock())
        return NULL;
    HWINEVENTHOOK handle = NULL;
    for (int i = 0; i < MAX_HOOKS; i++)
    {
        if (!g_hooks[i].used)
        {
            g_hooks[i] = (HOOK){ 1, event_min, event_max, proc, process_id, flags };
            handle = (HWINEVENTHOOK)(uintptr_t)(i + 1);
            break;
        }
    }
    if (handle)
        x_unlock();
    return handle;
}

EXPORT BOOL UnhookWinEvent(HWINEVENTHOOK hook)
{
    uintptr_t index = (uintptr_t)hook;
    BOOL result = 0;
    pthread_mutex_lock(&g_lock);
    if (index >= 1 && index <= MAX_HOOKS && g_hooks[index - 1].used)
    {
        g_hooks[index - 1].used = 0;
        result = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return result;
}

static KeySym vk_to_keysym(UINT vk)
{
    const KEYINFO *k = key_by_vk(vk);
    if (k)
        return k->keysym;
    if (vk >= 0x7C && vk <= 0x87)
        return XK_F13 + (vk - 0x7C);
    return NoSymbol;
}

static void ungrab(KeyCode keycode, unsigned int mask)
{
    for (int v = 0; v < 4; v++)
        XUngrabKey(g_dpy, keycode, mask | lock_variant(v), g_root);
}

EXPORT BOOL RegisterHotKey(HWND hwnd, int id, UINT modifiers, UINT vk)
{
    if (!x_lock())
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    UINT mods = modifiers & 0xF;
    int slot = -1;
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (g_hotkeys[i].used && g_hotkeys[i].modifiers == mods && g_hotkeys[i].vk == vk)
        {
            x_unlock();
            errno = ERROR_HOTKEY_ALREADY_REGISTERED;
            return 0;
        }
        if (!g_hotkeys[i].used && slot < 0)
            slot = i;
    }
    KeySym keysym = vk_to_keysym(vk);
    KeyCode keycode = keysym != NoSymbol ? XKeysymToKeycode(g_dpy, keysym) : 0;
    if (slot < 0 || !keycode)
    {
        x_unlock();
        errno = slot < 0 ? ERROR_NOT_ENOUGH_MEMORY : ERROR_INVALID_PARAMETER;
        return 0;
    }
    unsigned int mask = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) |
        (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    XSync(g_dpy, False);
    g_xerror = 0;
    for (int v = 0; v < 4; v++)
        XGrabKey(g_dpy, keycode, mask | lock_variant(v), g_root, False, GrabModeAsync, GrabModeAsync);
    if (x_failed() && g_xerror == BadAccess)
    {
        /* BadAccess: another X client holds the key. */
        ungrab(keycode, mask);
        XSync(g_dpy, False);
        x_unlock();
        errno = ERROR_HOTKEY_ALREADY_REGISTERED;
        return 0;
    }
    g_hotkeys[slot] = (HOTKEY){ 1, hwnd, id, mods, vk, keycode, mask };
    x_unlock();
    return 1;
}

EXPORT BOOL UnregisterHotKey(HWND hwnd, int id)
{
    if (!x_lock())
        return 0;
    BOOL result = 0;
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        HOTKEY *h = &g_hotkeys[i];
        if (h->used && h->hwnd == hwnd && h->id == id)
        {
            ungrab(h->keycode, h->mask);
            XSync(g_dpy, False);
            h->used = 0;
            result = 1;
            break;
        }
    }
    x_unlock();
    if (!result)
        errno = ERROR_HOTKEY_NOT_REGISTERED;
    return result;
}

/* Not a Windows function: the program's Mono glue hands in the function that posts a message
   to one of its windows (used for WM_HOTKEY). */
EXPORT void ScanReceiverStub_SetMessageSink(MESSAGESINK sink)
{
    pthread_mutex_lock(&g_lock);
    g_sink = sink;
    pthread_mutex_unlock(&g_lock);
}

/* ---------------------------------------------------------------------------------------- */
/* Capture: device contexts of X windows, drawn into libgdiplus Graphics.                    */

/* Device contexts handed out by GetDC/GetWindowDC until ReleaseDC; any other HDC is taken to
   be a libgdiplus Graphics. */
typedef struct { Window window; } STUBDC;

#define MAX_DCS 64
static STUBDC *g_dcs[MAX_DCS];

typedef int (*GdipGetDCFn)(void *, void **);
typedef int (*GdipReleaseDCFn)(void *, void *);
typedef int (*GdipCreateBitmapFromScan0Fn)(int, int, int, int, unsigned char *, void **);
typedef int (*GdipDrawImageRectIFn)(void *, void *, int, int, int, int);
typedef int (*GdipDisposeImageFn)(void *);

static struct
{
    int loaded;
    GdipGetDCFn get_dc;
    GdipReleaseDCFn release_dc;
    GdipCreateBitmapFromScan0Fn create_bitmap;
    GdipDrawImageRectIFn draw_image;
    GdipDisposeImageFn dispose_image;
} g_gdip;

static int load_gdiplus(void)
{
    if (g_gdip.loaded)
        return g_gdip.loaded > 0;
    void *library = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    if (!library)
        library = dlopen("libgdiplus.so.0", RTLD_LAZY);
    if (!library)
        library = dlopen("libgdiplus.so", RTLD_LAZY);
    if (library)
    {
        g_gdip.get_dc = (GdipGetDCFn)dlsym(library, "GdipGetDC");
        g_gdip.release_dc = (GdipReleaseDCFn)dlsym(library, "GdipReleaseDC");
        g_gdip.create_bitmap = (GdipCreateBitmapFromScan0Fn)dlsym(library, "GdipCreateBitmapFromScan0");
        g_gdip.draw_image = (GdipDrawImageRectIFn)dlsym(library, "GdipDrawImageRectI");
        g_gdip.dispose_image = (GdipDisposeImageFn)dlsym(library, "GdipDisposeImage");
    }
    g_gdip.loaded = (g_gdip.get_dc && g_gdip.release_dc && g_gdip.create_bitmap && g_gdip.draw_image &&
        g_gdip.dispose_image) ? 1 : -1;
    return g_gdip.loaded > 0;
}

static int is_stub_dc(HDC hdc)
{
    int found = 0;
    for (int i = 0; hdc && i < MAX_DCS && !found; i++)
        found = g_dcs[i] == hdc;
    return found;
}

/* Copies the screen area (x, y, width, height) in root coordinates to (dx, dy) of the Graphics
   behind hdc. Called with the lock held; the part outside the screen is left alone. */
static BOOL copy_screen(HDC hdc, int dx, int dy, int x, int y, int width, int height)
{
    if (!hdc || is_stub_dc(hdc) || width <= 0 || height <= 0 || !load_gdiplus())
        return 0;
    XWindowAttributes root_attributes;
    if (!get_attributes(g_root, &root_attributes))
        return 0;
    int left = x < 0 ? 0 : x, top = y < 0 ? 0 : y;
    int right = x + width > root_attributes.width ? root_attributes.width : x + width;
    int bottom = y + height > root_attributes.height ? root_attributes.height : y + height;
    if (right <= left || bottom <= top)
        return 1;
    XImage *image = XGetImage(g_dpy, g_root, left, top, (unsigned)(right - left), (unsigned)(bottom - top), AllPlanes, ZPixmap);
    if (!image)
        return 0;
    int w = right - left, h = bottom - top;
    /* Opaque 32bpp ARGB (alpha forced to 0xFF: X leaves the pad byte at 0). */
    uint32_t *pixels = malloc((size_t)w * h * 4);
    if (!pixels)
    {
        XDestroyImage(image);
        return 0;
    }
    if (image->bits_per_pixel == 32 && image->byte_order == LSBFirst && image->red_mask == 0xFF0000 &&
        image->green_mask == 0xFF00 && image->blue_mask == 0xFF)
    {
        for (int row = 0; row < h; row++)
        {
            const uint32_t *line = (const uint32_t *)(image->data + (size_t)row * image->bytes_per_line);
            for (int col = 0; col < w; col++)
                pixels[row * w + col] = line[col] | 0xFF000000u;
        }
    }
    else
    {
        unsigned long rm = image->red_mask, gm = image->green_mask, bm = image->blue_mask;
        int rs = __builtin_ctzl(rm ? rm : 1), gs = __builtin_ctzl(gm ? gm : 1), bs = __builtin_ctzl(bm ? bm : 1);
        unsigned long rmax = rm >> rs, gmax = gm >> gs, bmax = bm >> bs;
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++)
            {
                unsigned long p = XGetPixel(image, col, row);
                uint32_t r = rmax ? (uint32_t)(((p & rm) >> rs) * 255 / rmax) : 0;
                uint32_t g = gmax ? (uint32_t)(((p & gm) >> gs) * 255 / gmax) : 0;
                uint32_t b = bmax ? (uint32_t)(((p & bm) >> bs) * 255 / bmax) : 0;
                pixels[row * w + col] = 0xFF000000u | (r << 16) | (g << 8) | b;
            }
    }
    /* The HDC of a libgdiplus Graphics is the Graphics; it is marked busy while the program holds
       the HDC, so it is released for the drawing and taken again afterwards. */
    BOOL result = 0;
    void *bitmap = NULL;
    if (g_gdip.release_dc(hdc, hdc) == 0)
    {
        if (g_gdip.create_bitmap(w, h, w * 4, 0x0026200A /* PixelFormat32bppARGB */, (unsigned char *)pixels, &bitmap) == 0 &&
            bitmap)
        {
            result = g_gdip.draw_image(hdc, bitmap, dx + (left - x), dy + (top - y), w, h) == 0;
            g_gdip.dispose_image(bitmap);
        }
        void *again = NULL;
        g_gdip.get_dc(hdc, &again);
    }
    free(pixels);
    XDestroyImage(image);
    return result;
}

EXPORT BOOL PrintWindow(HWND hwnd, HDC hdc, UINT flags)
{
    (void)flags;
    if (!x_lock())
        return 0;
    RECT rect;
    BOOL result = get_rect(to_window(hwnd), &rect) &&
        copy_screen(hdc, 0, 0, rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
    x_unlock();
    return result;
}

static HDC new_dc(Window w)
{
    STUBDC *dc = malloc(sizeof(STUBDC));
    if (!dc)
        return NULL;
    dc->window = w;
    pthread_mutex_lock(&g_lock);
    int i = 0;
    while (i < MAX_DCS && g_dcs[i])
        i++;
    if (i < MAX_DCS)
        g_dcs[i] = dc;
    pthread_mutex_unlock(&g_lock);
    if (i == MAX_DCS)
    {
        free(dc);
        return NULL;
    }
    return dc;
}

/* GetDC(NULL) is the screen; a window's DC covers the whole window (X draws no frame). */
EXPORT HDC GetDC(HWND hwnd)
{
    if (!hwnd)
        return new_dc(0);
    if (!IsWindow(hwnd))
        return NULL;
    return new_dc(to_window(hwnd));
}

EXPORT HDC GetWindowDC(HWND hwnd)
{
    return GetDC(hwnd);
}

EXPORT int ReleaseDC(HWND hwnd, HDC hdc)
{
    (void)hwnd;
    int released = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; hdc && i < MAX_DCS; i++)
    {
        if (g_dcs[i] == hdc)
        {
            g_dcs[i] = NULL;
            released = 1;
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (released)
        free(hdc);
    return released;
}

/* gdi32: SRCCOPY from a window or screen DC of this library into a Graphics' HDC. */
EXPORT BOOL BitBlt(HDC destination, int x, int y, int width, int height, HDC source, int x1, int y1, DWORD rop)
{
    if (rop != SRCCOPY || !x_lock())
        return 0;
    if (!is_stub_dc(source))
    {
        x_unlock();
        return 0;
    }
    BOOL result = 0;
    Window w = ((STUBDC *)source)->window;
    if (!w)
        result = copy_screen(destination, x, y, x1, y1, width, height);
    else
    {
        RECT rect;
        if (get_rect(w, &rect))
        {
            int right = rect.left + x1 + width > rect.right ? rect.right - rect.left - x1 : width;
            int bottom = rect.top + y1 + height > rect.bottom ? rect.bottom - rect.top - y1 : height;
            result = copy_screen(destination, x, y, rect.left + x1, rect.top + y1, right, bottom);
        }
    }
    x_unlock();
    return result;
}
