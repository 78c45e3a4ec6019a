/* Stand-in for the parts of user32.dll, combase.dll and d3d11.dll that the bridge app calls, on
 * the X display: top-level windows are the root's children, a window's process is its
 * _NET_WM_PID, its title _NET_WM_NAME or WM_NAME. The WinRT factory and Direct3D objects are
 * COM-shaped (a vtable whose first slots are QueryInterface, AddRef and Release) so that the
 * app's Marshal calls work on them. Each call opens and closes its own display connection, so it
 * is safe from any thread. The app's DaldaRix.exe.config maps the three DLL names here. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_POINTER ((int32_t)0x80004003)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

typedef int32_t (*EnumProc)(uintptr_t window, intptr_t data);

/* Xlib's default handler ends the process on an error such as BadWindow for a closed window, so
 * errors on this library's connections are noted and the others go on to the handler before. */
static XErrorHandler previous;
static __thread Display *current;
static __thread int failed;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int on_error(Display *display, XErrorEvent *event)
{
    if (display == current) { failed = 1; return 0; }
    return previous ? previous(display, event) : 0;
}
static void install(void) { previous = XSetErrorHandler(on_error); }
static Display *open_display(void)
{
    pthread_once(&once, install);
    failed = 0;
    return current = XOpenDisplay(NULL);
}
static void close_display(Display *display) { XCloseDisplay(display); current = NULL; }

static int attributes(Display *display, uintptr_t window, XWindowAttributes *out)
{
    int ok = XGetWindowAttributes(display, (Window)window, out);
    XSync(display, False);
    return ok && !failed;
}

/* The first 32-bit item of a window property, or -1 when the property is absent. */
static long cardinal(Display *display, uintptr_t window, const char *name)
{
    Atom type; int format; unsigned long count, after; unsigned char *data = NULL; long value = -1;
    if (XGetWindowProperty(display, (Window)window, XInternAtom(display, name, False), 0, 1, False, AnyPropertyType,
            &type, &format, &count, &after, &data) == Success && data && format == 32 && count > 0) value = (long)*(unsigned long *)data;
    if (data) XFree(data);
    XSync(display, False);
    return failed ? -1 : value;
}

/* The title as UTF-16 in a new buffer, its length in *length. */
static uint16_t *title(uintptr_t window, int *length)
{
    *length = 0;
    Display *display = open_display();
    if (!display) return NULL;
    Atom type; int format; unsigned long count, after; unsigned char *utf8 = NULL; char **list = NULL; int items = 0;
    XTextProperty property = {0};
    if (XGetWindowProperty(display, (Window)window, XInternAtom(display, "_NET_WM_NAME", False), 0, 4096, False,
            XInternAtom(display, "UTF8_STRING", False), &type, &format, &count, &after, &utf8) != Success || !utf8 || format != 8) {
        if (utf8) XFree(utf8);
        utf8 = NULL;
        if (XGetWMName(display, (Window)window, &property) && property.value &&
            Xutf8TextPropertyToTextList(display, &property, &list, &items) >= Success && items > 0) utf8 = (unsigned char *)list[0];
    }
    XSync(display, False);
    uint16_t *text = NULL;
    if (utf8 && !failed) {
        size_t size = strlen((char *)utf8);
        text = malloc((size + 1) * 2 * sizeof(uint16_t));
        for (size_t at = 0; at < size;) {
            unsigned char lead = utf8[at];
            int extra = lead >= 0xF0 ? 3 : lead >= 0xE0 ? 2 : lead >= 0xC0 ? 1 : 0;
            uint32_t code = extra ? lead & (0x3F >> extra) : lead;
            for (at++; extra > 0 && at < size; extra--, at++) code = code << 6 | (utf8[at] & 0x3F);
            if (code >= 0x10000) { code -= 0x10000; text[(*length)++] = 0xD800 | code >> 10; text[(*length)++] = 0xDC00 | (code & 0x3FF); }
            else text[(*length)++] = (uint16_t)code;
        }
    }
    if (list) XFreeStringList(list);
    else if (utf8) XFree(utf8);
    if (property.value) XFree(property.value);
    close_display(display);
    return text;
}

int32_t EnumWindows(EnumProc callback, intptr_t data)
{
    Display *display = open_display();
    if (!display) return 0;
    Window root, parent, *children = NULL; unsigned int count = 0;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    close_display(display);
    for (unsigned int index = 0; index < count && callback(children[index], data); index++) {}
    if (children) XFree(children);
    return 1;
}

int32_t IsWindow(uintptr_t window)
{
    Display *display = open_display(); XWindowAttributes values;
    if (!display) return 0;
    int ok = attributes(display, window, &values);
    close_display(display);
    return ok;
}

int32_t IsWindowVisible(uintptr_t window)
{
    Display *display = open_display(); XWindowAttributes values;
    if (!display) return 0;
    int ok = attributes(display, window, &values) && values.map_state == IsViewable;
    close_display(display);
    return ok;
}

int32_t IsIconic(uintptr_t window)
{
    Display *display = open_display();
    if (!display) return 0;
    int iconic = cardinal(display, window, "WM_STATE") == IconicState;
    close_display(display);
    return iconic;
}

uint32_t GetWindowThreadProcessId(uintptr_t window, uint32_t *pid)
{
    Display *display = open_display();
    long value = display ? cardinal(display, window, "_NET_WM_PID") : -1;
    if (display) close_display(display);
    if (pid) *pid = value > 0 ? (uint32_t)value : 0;
    return value > 0 ? (uint32_t)value : 0;
}

int32_t GetWindowTextLength(uintptr_t window)
{
    int length; free(title(window, &length));
    return length;
}

/* Cut to count - 1 characters and ended by a zero, as Windows does. */
int32_t GetWindowText(uintptr_t window, uint16_t *buffer, int32_t count)
{
    if (!buffer || count <= 0) return 0;
    int length; uint16_t *text = title(window, &length);
    if (length > count - 1) length = count - 1;
    if (text) memcpy(buffer, text, length * sizeof(uint16_t));
    buffer[length] = 0;
    free(text);
    return length;
}

/* An HSTRING is a zero-ended copy of the text. */
int32_t WindowsCreateString(const uint16_t *text, uint32_t length, uint16_t **hstring)
{
    if (!hstring || (!text && length)) return E_POINTER;
    *hstring = calloc(length + 1, sizeof(uint16_t));
    if (length) memcpy(*hstring, text, length * sizeof(uint16_t));
    return S_OK;
}

int32_t WindowsDeleteString(uint16_t *hstring) { free(hstring); return S_OK; }

typedef struct Object { void **table; int32_t references; uintptr_t window; int32_t width, height; } Object;

static int32_t query(Object *self, const void *iid, Object **out)
{
    (void)iid;
    if (!out) return E_POINTER;
    __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    *out = self;
    return S_OK;
}
static uint32_t add_ref(Object *self) { return __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST); }
static uint32_t release(Object *self)
{
    int32_t left = __atomic_sub_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    if (left == 0) free(self);
    return left;
}
static void *plain[] = { query, add_ref, release };

static Object *object(void **table)
{
    Object *created = calloc(1, sizeof(Object));
    created->table = table; created->references = 1;
    return created;
}

int32_t stub_window_size(uintptr_t window, int32_t *width, int32_t *height);

/* Slot 3 of the capture item factory: the item of an existing window, with its size then. */
static int32_t create_for_window(Object *self, uintptr_t window, const void *iid, Object **item)
{
    (void)self; (void)iid;
    if (!item) return E_POINTER;
    int32_t width, height;
    if (!stub_window_size(window, &width, &height)) { *item = NULL; return E_INVALIDARG; }
    *item = object(plain);
    (*item)->window = window; (*item)->width = width; (*item)->height = height;
    return S_OK;
}
static void *factory[] = { query, add_ref, release, create_for_window };

int32_t RoGetActivationFactory(const uint16_t *hstring, const void *iid, Object **out)
{
    (void)iid;
    static const char name[] = "Windows.Graphics.Capture.GraphicsCaptureItem";
    if (!out) return E_POINTER;
    *out = NULL;
    size_t index = 0;
    while (hstring && hstring[index] && index < sizeof name - 1 && hstring[index] == (uint16_t)name[index]) index++;
    if (!hstring || index != sizeof name - 1 || hstring[index]) return REGDB_E_CLASSNOTREG;
    *out = object(factory);
    return S_OK;
}

int32_t D3D11CreateDevice(void *adapter, int32_t driver, void *software, uint32_t flags, void *levels, uint32_t count,
    uint32_t sdk, Object **device, int32_t *level, Object **context)
{
    (void)adapter; (void)driver; (void)software; (void)flags; (void)levels; (void)count; (void)sdk;
    if (device) *device = object(plain);
    if (level) *level = 0xb000;
    if (context) *context = object(plain);
    return S_OK;
}

int32_t CreateDirect3D11DeviceFromDXGIDevice(Object *dxgi, Object **device)
{
    if (!dxgi || !device) return E_POINTER;
    *device = object(plain);
    return S_OK;
}

/* For the managed part: what a capture item was made for. */
uintptr_t stub_item_window(Object *item, int32_t *width, int32_t *height)
{
    *width = item->width; *height = item->height;
    return item->window;
}

int32_t stub_display_available(void)
{
    Display *display = open_display();
    if (display) close_display(display);
    return display != NULL;
}

int32_t stub_window_size(uintptr_t window, int32_t *width, int32_t *height)
{
    Display *display = open_display(); XWindowAttributes values;
    if (!display) return 0;
    int ok = attributes(display, window, &values);
    close_display(display);
    if (ok) { *width = values.width; *height = values.height; }
    return ok;
}

/* The window's pixels now, tightly packed BGRA with opaque alpha; false when the window is gone,
 * not of that size any more, or not all on the screen. */
int32_t stub_window_pixels(uintptr_t window, int32_t width, int32_t height, uint8_t *bgra)
{
    Display *display = open_display();
    if (!display) return 0;
    XImage *image = XGetImage(display, (Window)window, 0, 0, width, height, AllPlanes, ZPixmap);
    XSync(display, False);
    int ok = image && !failed;
    for (int y = 0; ok && y < height; y++)
        for (int x = 0; x < width; x++) {
            unsigned long pixel = XGetPixel(image, x, y);
            uint8_t *out = bgra + ((size_t)y * width + x) * 4;
            out[0] = pixel & image->blue_mask; out[1] = (pixel & image->green_mask) >> 8;
            out[2] = (pixel & image->red_mask) >> 16; out[3] = 0xFF;
        }
    if (image) XDestroyImage(image);
    close_display(display);
    return ok;
}
