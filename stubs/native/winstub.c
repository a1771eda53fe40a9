/*
 * Stands in for the Windows user32, gdi32 and kernel32 functions that Gatitles.Native.Win32
 * imports, and for ole32's CoCreateInstance, on Linux with X11 (Xlib and the X-Resource
 * extension), for the program running on Mono:
 * - the screen DC and BitBlt copy the X root window into a 32-bit DIB section (BGRX, alpha 255);
 * - the foreground window is the X input focus, its process comes from XResQueryClientIds;
 * - RegisterHotKey grabs the key on the root window (own connection and thread) and sends the
 *   registered window the ClientMessage that Mono's WinForms posts as a window message, so the
 *   window's WndProc receives WM_HOTKEY;
 * - display affinity, DPI awareness, DestroyIcon and the working-set trim have nothing to do;
 * - CoCreateInstance gives the spelling checker factory, which supports no language.
 * Build: gcc -shared -fPIC -o libwinstub.so winstub.c -lX11 -lXRes -lpthread
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef int32_t HRESULT;

/* One lock for all X work here; both connections are used from several threads. */
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *sdpy; /* screen copy, focus, client ids */
static Display *hdpy; /* hotkey grabs, read by the hotkey thread */

/* X errors of our own requests are caught here instead of ending the process. */
static XErrorHandler prev_handler;
static int xerr;

static int trap_handler(Display *d, XErrorEvent *e)
{
    if (d != sdpy && d != hdpy) return prev_handler ? prev_handler(d, e) : 0;
    xerr = e->error_code;
    return 0;
}

static void trap_on(void)
{
    xerr = 0;
    prev_handler = XSetErrorHandler(trap_handler);
}

static int trap_off(Display *d)
{
    XSync(d, False);
    XSetErrorHandler(prev_handler);
    return xerr;
}

static Display *screen_display(void)
{
    if (!sdpy) sdpy = XOpenDisplay(NULL);
    return sdpy;
}

/* ---------- gdi32: screen DC, memory DC, DIB section, BitBlt ---------- */

enum { OBJ_DC = 1, OBJ_BITMAP = 2 };

typedef struct { int type; int width, height, topdown; uint8_t *bits; } Bitmap;
typedef struct { int type; int screen; Bitmap *bitmap; } DC;

typedef struct {
    DWORD biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    DWORD biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter;
    DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* A new memory DC holds a 1x1 bitmap until another is selected, as on Windows. */
static uint32_t stock_pixel;
static Bitmap stock_bitmap = { OBJ_BITMAP, 1, 1, 1, (uint8_t *)&stock_pixel };
static DC screen_dc = { OBJ_DC, 1, NULL };

void *GetDC(void *hwnd)
{
    return hwnd ? NULL : &screen_dc;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    return hdc == &screen_dc;
}

void *CreateCompatibleDC(void *hdc)
{
    DC *dc = calloc(1, sizeof *dc);
    if (dc) { dc->type = OBJ_DC; dc->bitmap = &stock_bitmap; }
    return dc;
}

BOOL DeleteDC(void *hdc)
{
    DC *dc = hdc;
    if (!dc || dc == &screen_dc || dc->type != OBJ_DC) return 0;
    free(dc);
    return 1;
}

/* 32 bits a pixel, BI_RGB only: what ScreenCapturer asks for. */
void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bi, unsigned usage, void **bits, void *section, DWORD offset)
{
    if (bits) *bits = NULL;
    if (!bi || bi->biBitCount != 32 || bi->biCompression != 0 || bi->biWidth <= 0 || bi->biHeight == 0) return NULL;
    Bitmap *b = calloc(1, sizeof *b);
    if (!b) return NULL;
    b->type = OBJ_BITMAP;
    b->width = bi->biWidth;
    b->height = abs(bi->biHeight);
    b->topdown = bi->biHeight < 0;
    b->bits = calloc((size_t)b->width * b->height, 4);
    if (!b->bits) { free(b); return NULL; }
    if (bits) *bits = b->bits;
    return b;
}

void *SelectObject(void *hdc, void *h)
{
    DC *dc = hdc;
    Bitmap *b = h;
    if (!dc || dc->type != OBJ_DC || dc->screen || !b || b->type != OBJ_BITMAP) return NULL;
    Bitmap *old = dc->bitmap;
    dc->bitmap = b;
    return old;
}

BOOL DeleteObject(void *h)
{
    Bitmap *b = h;
    if (!b || b->type != OBJ_BITMAP || b == &stock_bitmap) return 0;
    free(b->bits);
    free(b);
    return 1;
}

static uint32_t channel(unsigned long pixel, unsigned long mask)
{
    if (!mask) return 0;
    while (!(mask & 1)) { mask >>= 1; pixel >>= 1; }
    return (uint32_t)((pixel & mask) * 255 / mask);
}

/* Copies from the screen DC into the bitmap of a memory DC; the part off the screen is left as it is. */
BOOL BitBlt(void *hdc, int x, int y, int cx, int cy, void *hdcSrc, int x1, int y1, DWORD rop)
{
    DC *dst = hdc, *src = hdcSrc;
    if (!dst || !src || src != &screen_dc || dst->screen || cx <= 0 || cy <= 0) return 0;
    Bitmap *b = dst->bitmap;
    BOOL ok = 0;
    pthread_mutex_lock(&xlock);
    Display *d = screen_display();
    if (d) {
        int sw = DisplayWidth(d, DefaultScreen(d)), sh = DisplayHeight(d, DefaultScreen(d));
        /* Source rectangle that lies both on the screen and, shifted, on the bitmap. */
        int l = x1, t = y1, r = x1 + cx, btm = y1 + cy;
        if (l < 0) l = 0;
        if (l < x1 - x) l = x1 - x;
        if (t < 0) t = 0;
        if (t < y1 - y) t = y1 - y;
        if (r > sw) r = sw;
        if (r > x1 - x + b->width) r = x1 - x + b->width;
        if (btm > sh) btm = sh;
        if (btm > y1 - y + b->height) btm = y1 - y + b->height;
        XImage *img = l < r && t < btm ? XGetImage(d, DefaultRootWindow(d), l, t, r - l, btm - t, AllPlanes, ZPixmap) : NULL;
        if (img) {
            int plain = img->bits_per_pixel == 32 && img->byte_order == LSBFirst && img->red_mask == 0xff0000 &&
                        img->green_mask == 0xff00 && img->blue_mask == 0xff;
            for (int row = 0; row < img->height; row++) {
                int dy = y + t - y1 + row;
                uint32_t *out = (uint32_t *)(b->bits + (size_t)(b->topdown ? dy : b->height - 1 - dy) * b->width * 4) + x + l - x1;
                const uint32_t *in = (const uint32_t *)(img->data + (size_t)row * img->bytes_per_line);
                for (int col = 0; col < img->width; col++) {
                    if (plain) { out[col] = in[col] | 0xff000000u; continue; }
                    unsigned long p = XGetPixel(img, col, row);
                    out[col] = 0xff000000u | channel(p, img->red_mask) << 16 | channel(p, img->green_mask) << 8 | channel(p, img->blue_mask);
                }
            }
            XDestroyImage(img);
            ok = 1;
        }
    }
    pthread_mutex_unlock(&xlock);
    return ok;
}

/* ---------- user32: foreground window and its process ---------- */

void *GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    pthread_mutex_lock(&xlock);
    Display *d = screen_display();
    if (d) {
        XGetInputFocus(d, &focus, &revert);
        /* Focus following the pointer: the top-level window under it. */
        if (focus == PointerRoot) {
            Window root, child = None;
            int rx, ry, wx, wy;
            unsigned mask;
            XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
            focus = child;
        }
    }
    pthread_mutex_unlock(&xlock);
    return (void *)focus;
}

/* The process id of the X client that owns the window; it also stands for the thread id. */
DWORD GetWindowThreadProcessId(void *hwnd, DWORD *processId)
{
    DWORD pid = 0;
    pthread_mutex_lock(&xlock);
    Display *d = screen_display();
    if (d && hwnd) {
        XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
        XResClientIdValue *ids = NULL;
        long n = 0;
        trap_on();
        if (XResQueryClientIds(d, 1, &spec, &n, &ids) == Success) {
            for (long i = 0; i < n; i++)
                if (XResGetClientPid(&ids[i]) > 0) pid = (DWORD)XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(n, ids);
        }
        trap_off(d);
    }
    pthread_mutex_unlock(&xlock);
    if (processId) *processId = pid;
    return pid;
}

/* ---------- user32: global hotkeys ---------- */

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 64

typedef struct { void *hwnd; int id; unsigned mods, vk; KeyCode code; unsigned xmods; int down; } HotKey;

static HotKey hotkeys[MAX_HOTKEYS];
static int nhotkeys;
static Atom post_atom;
/* A grab holds for one modifier state only: the combination is grabbed with CapsLock and NumLock on and off. */
static const unsigned lock_variants[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static KeySym vk_keysym(unsigned vk)
{
    static const struct { unsigned vk; KeySym sym; } table[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x13, XK_Pause }, { 0x1B, XK_Escape },
        { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End }, { 0x24, XK_Home },
        { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print },
        { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add },
        { 0x6D, XK_KP_Subtract }, { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide }, { 0x91, XK_Scroll_Lock },
        { 0xBA, XK_semicolon }, { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period },
        { 0xBF, XK_slash }, { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash },
        { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
    };
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i].vk == vk) return table[i].sym;
    return NoSymbol;
}

static void post_hotkey(const HotKey *k)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)k->hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)k->hwnd;
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = k->id;
    /* lParam: the modifiers in the low word, the virtual key in the high word. */
    ev.xclient.data.l[3] = (long)((k->vk << 16) | (k->mods & (MOD_ALT | MOD_CONTROL | MOD_SHIFT)));
    trap_on();
    XSendEvent(hdpy, (Window)k->hwnd, False, NoEventMask, &ev);
    trap_off(hdpy);
}

static void on_key(const XKeyEvent *e)
{
    unsigned state = e->state & (ShiftMask | ControlMask | Mod1Mask);
    for (int i = 0; i < nhotkeys; i++) {
        HotKey *k = &hotkeys[i];
        if (k->code != e->keycode) continue;
        if (e->type == KeyRelease) { k->down = 0; continue; }
        if (k->xmods != state) continue;
        /* With detectable auto-repeat a held key sends presses without releases. */
        if (k->down && (k->mods & MOD_NOREPEAT)) continue;
        k->down = 1;
        post_hotkey(k);
    }
}

static void *hotkey_thread(void *arg)
{
    struct pollfd pfd = { ConnectionNumber(hdpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&xlock);
        while (XPending(hdpy)) {
            XEvent ev;
            XNextEvent(hdpy, &ev);
            if (ev.type == KeyPress || ev.type == KeyRelease) on_key(&ev.xkey);
        }
        pthread_mutex_unlock(&xlock);
        /* The timeout also picks up events that another thread's XSync queued. */
        poll(&pfd, 1, 100);
    }
    return NULL;
}

static void grab(const HotKey *k, int on)
{
    for (size_t v = 0; v < sizeof lock_variants / sizeof lock_variants[0]; v++) {
        if (on) XGrabKey(hdpy, k->code, k->xmods | lock_variants[v], DefaultRootWindow(hdpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hdpy, k->code, k->xmods | lock_variants[v], DefaultRootWindow(hdpy));
    }
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned fsModifiers, unsigned vk)
{
    BOOL ok = 0;
    pthread_mutex_lock(&xlock);
    if (!hdpy && (hdpy = XOpenDisplay(NULL)) != NULL) {
        pthread_t t;
        post_atom = XInternAtom(hdpy, "_SWF_PostMessageAtom", False);
        XkbSetDetectableAutoRepeat(hdpy, True, NULL);
        if (pthread_create(&t, NULL, hotkey_thread, NULL) == 0) pthread_detach(t);
    }
    HotKey k = { hwnd, id, fsModifiers, vk, 0,
                 (fsModifiers & MOD_ALT ? Mod1Mask : 0) | (fsModifiers & MOD_CONTROL ? ControlMask : 0) |
                 (fsModifiers & MOD_SHIFT ? ShiftMask : 0), 0 };
    KeySym sym = hdpy ? vk_keysym(vk) : NoSymbol;
    if (sym != NoSymbol) k.code = XKeysymToKeycode(hdpy, sym);
    /* A combination already registered, here or by another program, is refused as on Windows. */
    int taken = 0;
    for (int i = 0; i < nhotkeys; i++)
        if (hotkeys[i].code == k.code && hotkeys[i].xmods == k.xmods) taken = 1;
    if (k.code && !taken && nhotkeys < MAX_HOTKEYS) {
        trap_on();
        grab(&k, 1);
        if (trap_off(hdpy) == 0) { hotkeys[nhotkeys++] = k; ok = 1; }
        else { grab(&k, 0); XSync(hdpy, False); }
    }
    pthread_mutex_unlock(&xlock);
    return ok;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&xlock);
    for (int i = 0; i < nhotkeys; i++) {
        if (hotkeys[i].hwnd != hwnd || hotkeys[i].id != id) continue;
        grab(&hotkeys[i], 0);
        XFlush(hdpy);
        hotkeys[i] = hotkeys[--nhotkeys];
        ok = 1;
        break;
    }
    pthread_mutex_unlock(&xlock);
    return ok;
}

/* ---------- user32 / kernel32: nothing to do here ---------- */

BOOL SetWindowDisplayAffinity(void *hwnd, DWORD affinity) { return 1; }
BOOL DestroyIcon(void *icon) { return 1; }
BOOL SetProcessDpiAwarenessContext(void *context) { return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetProcessWorkingSetSize(void *process, size_t minimum, size_t maximum) { return 1; }

/* ---------- ole32: the spelling checker factory (ISpellCheckerFactory) ---------- */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID CLSID_SpellCheckerFactory = { 0x7AB36653, 0x1796, 0x484B, { 0xBD, 0xFA, 0xE7, 0x4F, 0x1D, 0xB7, 0xC1, 0xDC } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_ISpellCheckerFactory = { 0x8E018A9D, 0x2415, 0x4677, { 0xBF, 0x08, 0x79, 0x4E, 0xA6, 0x1F, 0x94, 0xBB } };

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

typedef struct { const void *vtbl; } ComObject;
static ComObject factory;

static HRESULT QueryInterface(ComObject *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    int known = !memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_ISpellCheckerFactory, sizeof(GUID));
    *out = known ? self : NULL;
    return known ? S_OK : E_NOINTERFACE;
}

/* A static object: the counts never free anything. */
static uint32_t AddRef(ComObject *self) { return 1; }
static uint32_t Release(ComObject *self) { return 1; }

static HRESULT get_SupportedLanguages(ComObject *self, void **value)
{
    if (value) *value = NULL;
    return E_NOTIMPL;
}

static HRESULT IsSupported(ComObject *self, const uint16_t *languageTag, BOOL *value)
{
    if (!value) return E_POINTER;
    *value = 0;
    return S_OK;
}

static HRESULT CreateSpellChecker(ComObject *self, const uint16_t *languageTag, void **value)
{
    if (value) *value = NULL;
    return E_NOTIMPL;
}

/* IUnknown, then ISpellCheckerFactory in its declared order. */
static const void *factory_vtbl[] = { QueryInterface, AddRef, Release, get_SupportedLanguages, IsSupported, CreateSpellChecker };
static ComObject factory = { factory_vtbl };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD context, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_SpellCheckerFactory, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    return QueryInterface(&factory, iid, out);
}
