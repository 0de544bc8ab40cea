/* Stand-in for the few Windows kernel32/user32 calls of ValbeNia's Native class, so the .scr runs
   under Mono on X11. Mono maps the DLL names to this library through <dllmap> in the run folder's
   ValbeNia.scr.config. IsWindow and GetClientRect answer from the real X window of that id;
   SetParent doesn't reparent (Mono hangs when a foreign parent destroys its window); window longs
   are only kept per handle. Build: gcc -shared -fPIC -o libwindows.so windows.c -lX11 */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

static Display *anzeige;
static int fehler;

static int merken(Display *d, XErrorEvent *e) { (void)d; (void)e; fehler = 1; return 0; }

/* Reads the window's attributes on a display of our own; a BadWindow error means it is gone. */
static int attribute(long hwnd, XWindowAttributes *a)
{
    if (!anzeige) anzeige = XOpenDisplay(NULL);
    if (!anzeige || !hwnd) return 0;
    int (*alt)(Display *, XErrorEvent *) = XSetErrorHandler(merken);
    fehler = 0;
    Status ok = XGetWindowAttributes(anzeige, (Window)hwnd, a);
    XSync(anzeige, False);
    XSetErrorHandler(alt);
    return ok && !fehler;
}

int SetDllDirectoryW(const void *path) { (void)path; return 1; }

int IsWindow(long hwnd) { XWindowAttributes a; return attribute(hwnd, &a); }

int GetClientRect(long hwnd, RECT *r)
{
    XWindowAttributes a;
    if (!attribute(hwnd, &a)) return 0;
    r->left = r->top = 0; r->right = a.width; r->bottom = a.height;
    return 1;
}

long SetParent(long child, long parent) { (void)child; (void)parent; return 0; }

#define PLAETZE 64
static long griffe[PLAETZE];
static int werte[PLAETZE];

static int platz(long hwnd)
{
    for (int i = 0; i < PLAETZE; i++) if (griffe[i] == hwnd) return i;
    for (int i = 0; i < PLAETZE; i++) if (!griffe[i]) { griffe[i] = hwnd; return i; }
    return 0;
}

int GetWindowLongW(long hwnd, int index) { (void)index; return werte[platz(hwnd)]; }

int SetWindowLongW(long hwnd, int index, int wert)
{
    (void)index;
    int i = platz(hwnd), alt = werte[i];
    werte[i] = wert;
    return alt;
}
