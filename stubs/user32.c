/*
 * Stand-in for Windows' user32.dll on Linux: the three functions that GlobalKeyboardHook calls
 * (SetWindowsHookEx, CallNextHookEx, UnhookWindowsHookEx), built as libuser32.so, which Mono loads
 * for "user32.dll". A WH_KEYBOARD_LL hook receives the X display's real key presses, wherever the
 * focus is: XInput2 raw key events on the root window, read on a thread of its own over a Display
 * connection of its own, reach the hook procedure as nCode 0, WM_KEYDOWN or WM_KEYUP and a
 * KBDLLHOOKSTRUCT with the Windows virtual-key code (F1 to F12, the arrows, letters and digits).
 */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/XInput2.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101

typedef intptr_t (*HOOKPROC)(int nCode, uintptr_t wParam, intptr_t lParam);

typedef struct {
    uint32_t vkCode;
    uint32_t scanCode;
    uint32_t flags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

static HOOKPROC hook_proc;
static Display *volatile active_display; /* the reading thread's connection while hooked */
static int xi_opcode;

static uint32_t virtual_key(KeySym sym)
{
    if (sym >= XK_F1 && sym <= XK_F12) return 0x70 + (uint32_t)(sym - XK_F1);
    if (sym >= XK_a && sym <= XK_z) return 'A' + (uint32_t)(sym - XK_a);
    if (sym >= XK_A && sym <= XK_Z) return 'A' + (uint32_t)(sym - XK_A);
    if (sym >= XK_0 && sym <= XK_9) return '0' + (uint32_t)(sym - XK_0);
    switch (sym) {
    case XK_Left: return 0x25;
    case XK_Up: return 0x26;
    case XK_Right: return 0x27;
    case XK_Down: return 0x28;
    default: return 0;
    }
}

/* Runs until unhooked, then closes its own connection; the hook procedure may be waiting on the
 * thread that unhooks, so that thread does not wait for this one. */
static void *read_keys(void *arg)
{
    Display *display = arg;
    struct pollfd fd = { ConnectionNumber(display), POLLIN, 0 };
    while (active_display == display) {
        if (!XPending(display) && poll(&fd, 1, 100) <= 0)
            continue;
        XEvent event;
        XNextEvent(display, &event);
        XGenericEventCookie *cookie = &event.xcookie;
        if (cookie->type != GenericEvent || cookie->extension != xi_opcode || !XGetEventData(display, cookie))
            continue;
        if (cookie->evtype == XI_RawKeyPress || cookie->evtype == XI_RawKeyRelease) {
            XIRawEvent *raw = cookie->data;
            KBDLLHOOKSTRUCT key = { 0 };
            key.vkCode = virtual_key(XkbKeycodeToKeysym(display, (KeyCode)raw->detail, 0, 0));
            key.scanCode = (uint32_t)raw->detail;
            key.time = (uint32_t)raw->time;
            if (key.vkCode && active_display == display)
                hook_proc(0, cookie->evtype == XI_RawKeyPress ? WM_KEYDOWN : WM_KEYUP, (intptr_t)&key);
        }
        XFreeEventData(display, cookie);
    }
    XCloseDisplay(display);
    return NULL;
}

void *SetWindowsHookEx(int idHook, HOOKPROC lpfn, void *hMod, uint32_t dwThreadId)
{
    int event, error, major = 2, minor = 0;
    pthread_t reader;
    (void)hMod;
    (void)dwThreadId;
    if (idHook != WH_KEYBOARD_LL || lpfn == NULL || active_display != NULL)
        return NULL;
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return NULL;
    if (!XQueryExtension(display, "XInputExtension", &xi_opcode, &event, &error)
        || XIQueryVersion(display, &major, &minor) != Success) {
        XCloseDisplay(display);
        return NULL;
    }

    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISelectEvents(display, DefaultRootWindow(display), &mask, 1);
    XFlush(display);

    hook_proc = lpfn;
    active_display = display;
    if (pthread_create(&reader, NULL, read_keys, display) != 0) {
        active_display = NULL;
        XCloseDisplay(display);
        return NULL;
    }
    pthread_detach(reader);
    return (void *)lpfn;
}

intptr_t CallNextHookEx(void *hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
    /* This hook is the only one in the chain. */
    (void)hhk;
    (void)nCode;
    (void)wParam;
    (void)lParam;
    return 0;
}

int UnhookWindowsHookEx(void *hhk)
{
    if (active_display == NULL || hhk != (void *)hook_proc)
        return 0;
    active_display = NULL;
    return 1;
}
