/* Stand-in for Windows' user32.dll, for running SylaVo under Mono on X11 (built into libuser32.so
 * by src/SylaVo.csproj off Windows). It holds only the calls that SylaVo makes. A global hotkey is a
 * key grab on the root window from this library's own X connection; a thread reads that connection
 * and posts WM_HOTKEY back as the ClientMessage that Mono's X11 driver turns into a window message. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 64

typedef struct { int32_t Left, Top, Right, Bottom; } RECT;
typedef struct { intptr_t hwnd; int id; KeyCode code; unsigned int mask; } HotKey;

static Display *display;
static Atom post_message;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HotKey hotkeys[MAX_HOTKEYS];
static int count;
static volatile int grab_failed;
static int (*previous_handler)(Display *, XErrorEvent *);

/* Xlib has one error handler for the whole process: errors of Mono's own connection go on to the
 * handler it set, and those of this connection never end the process. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != display) return previous_handler ? previous_handler(d, e) : 0;
    if (e->error_code == BadAccess) grab_failed = 1;
    return 0;
}

static void *pump(void *unused)
{
    XEvent event, message;
    int i;
    for (;;) {
        XNextEvent(display, &event);
        if (event.type != KeyPress) continue;
        pthread_mutex_lock(&lock);
        for (i = 0; i < count; i++) {
            if (hotkeys[i].code != event.xkey.keycode
                || hotkeys[i].mask != (event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)))
                continue;
            memset(&message, 0, sizeof message);
            message.xclient.type = ClientMessage;
            message.xclient.window = (Window)hotkeys[i].hwnd;
            message.xclient.message_type = post_message;
            message.xclient.format = 32;
            message.xclient.data.l[0] = hotkeys[i].hwnd;
            message.xclient.data.l[1] = WM_HOTKEY;
            message.xclient.data.l[2] = hotkeys[i].id;
            XSendEvent(display, (Window)hotkeys[i].hwnd, False, NoEventMask, &message);
            XFlush(display);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static void start(void)
{
    pthread_t thread;
    XInitThreads();
    display = XOpenDisplay(NULL);
    if (!display) return;
    post_message = XInternAtom(display, "_SWF_PostMessageAtom", False);
    previous_handler = XSetErrorHandler(on_error);
    pthread_create(&thread, NULL, pump, NULL);
}

static int opened(void)
{
    pthread_once(&once, start);
    return display != NULL;
}

/* Per-monitor DPI has no meaning on X: screen coordinates are already pixels. */
int SetProcessDpiAwarenessContext(intptr_t value) { return 1; }
int SetProcessDPIAware(void) { return 1; }

int RegisterHotKey(intptr_t hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    KeySym sym = NoSymbol;
    KeyCode code;
    unsigned int mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0)
        | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
    int i, ok;
    if (vk >= 'A' && vk <= 'Z') sym = XK_a + (vk - 'A');
    else if (vk >= '0' && vk <= '9') sym = XK_0 + (vk - '0');
    else if (vk >= 0x70 && vk <= 0x87) sym = XK_F1 + (vk - 0x70);
    if (sym == NoSymbol || !opened() || !(code = XKeysymToKeycode(display, sym))) return 0;
    pthread_mutex_lock(&lock);
    /* Windows refuses a combination that this process holds already, as X refuses another client's. */
    for (i = 0; i < count; i++)
        if (hotkeys[i].code == code && hotkeys[i].mask == mask) break;
    ok = i == count && count < MAX_HOTKEYS;
    if (ok) {
        grab_failed = 0;
        XGrabKey(display, code, mask, DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        XSync(display, False);
        ok = !grab_failed;
    }
    if (ok) {
        hotkeys[count].hwnd = hwnd;
        hotkeys[count].id = id;
        hotkeys[count].code = code;
        hotkeys[count++].mask = mask;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int i, found = 0;
    if (!opened()) return 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < count && !found; i++) {
        if (hotkeys[i].hwnd != hwnd || hotkeys[i].id != id) continue;
        XUngrabKey(display, hotkeys[i].code, hotkeys[i].mask, DefaultRootWindow(display));
        XFlush(display);
        hotkeys[i] = hotkeys[--count];
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* The focus window, walked up to its top-level window; with PointerRoot focus, the top-level
 * window under the pointer. */
intptr_t GetForegroundWindow(void)
{
    Window focus, root, parent, child, *children;
    int revert, x, y;
    unsigned int n;
    if (!opened()) return 0;
    XGetInputFocus(display, &focus, &revert);
    if (focus == PointerRoot) {
        XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &x, &y, &n);
        return child;
    }
    while (focus != None && XQueryTree(display, focus, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root) return focus;
        focus = parent;
    }
    return 0;
}

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!opened() || !XGetWindowAttributes(display, (Window)hwnd, &attributes)) return 0;
    XTranslateCoordinates(display, (Window)hwnd, attributes.root, 0, 0, &x, &y, &child);
    rect->Left = x;
    rect->Top = y;
    rect->Right = x + attributes.width;
    rect->Bottom = y + attributes.height;
    return 1;
}

/* Only the Windows keys are asked for: 0x5B and 0x5C, Super_L and Super_R here. */
short GetKeyState(int vk)
{
    char keys[32];
    KeyCode code;
    if ((vk != 0x5B && vk != 0x5C) || !opened()) return 0;
    code = XKeysymToKeycode(display, vk == 0x5B ? XK_Super_L : XK_Super_R);
    XQueryKeymap(display, keys);
    return code && (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}
