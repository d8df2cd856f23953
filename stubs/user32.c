/*
 * Stand-in for the Windows window API (user32 and dwmapi) on an X display, built as libuser32.so
 * and libdwmapi.so for Mono. A window handle is the X window id, top-level windows are the root's
 * children, the title is the window's name, minimized means not mapped, and bounds come from the
 * X server. It exports only the functions that the recorder imports.
 */
#include <X11/Xlib.h>
#include <stdint.h>

typedef int (*EnumProc)(Window window, intptr_t param);
typedef struct { int32_t left, top, right, bottom; } Rect;
typedef struct { int32_t x, y; } Point;

static int ignore(Display *d, XErrorEvent *e) { return 0; }

/* One connection for the process; a window that is gone only fails the call that names it. */
static Display *display(void)
{
	static Display *d;
	if (!d) { d = XOpenDisplay(NULL); XSetErrorHandler(ignore); }
	return d;
}

static int attributes(Window w, XWindowAttributes *a) { return w && XGetWindowAttributes(display(), w, a); }

static int children(Window parent, EnumProc proc, intptr_t param, int deep)
{
	Window root, up, *list;
	unsigned int n, i;
	int go = 1;
	if (!XQueryTree(display(), parent, &root, &up, &list, &n)) return 1;
	for (i = 0; i < n && go; i++) go = proc(list[i], param) && (!deep || children(list[i], proc, param, 1));
	if (list) XFree(list);
	return go;
}

int EnumWindows(EnumProc proc, intptr_t param) { children(DefaultRootWindow(display()), proc, param, 0); return 1; }
int EnumChildWindows(Window parent, EnumProc proc, intptr_t param) { children(parent, proc, param, 1); return 1; }

int GetWindowTextW(Window w, uint16_t *text, int max)
{
	char *name = NULL;
	int n = 0;
	if (max < 1) return 0;
	if (XFetchName(display(), w, &name) && name) for (; name[n] && n < max - 1; n++) text[n] = (unsigned char)name[n];
	text[n] = 0;
	if (name) XFree(name);
	return n;
}

int IsWindow(Window w) { XWindowAttributes a; return attributes(w, &a); }
int IsWindowVisible(Window w) { XWindowAttributes a; return attributes(w, &a) && a.map_state == IsViewable; }
int IsIconic(Window w) { XWindowAttributes a; return attributes(w, &a) && a.map_state == IsUnmapped; }

int GetClientRect(Window w, Rect *r)
{
	XWindowAttributes a;
	if (!attributes(w, &a)) return 0;
	*r = (Rect){ 0, 0, a.width, a.height };
	return 1;
}

int ClientToScreen(Window w, Point *p)
{
	Window child;
	int x, y;
	if (!XTranslateCoordinates(display(), w, DefaultRootWindow(display()), p->x, p->y, &x, &y, &child)) return 0;
	*p = (Point){ x, y };
	return 1;
}

/* Answers only DWMWA_EXTENDED_FRAME_BOUNDS: the window's bounds on the screen, with no border. */
int DwmGetWindowAttribute(Window w, int attribute, Rect *r, int size)
{
	Point origin = { 0, 0 };
	if (attribute != 9 || size != sizeof(Rect) || !GetClientRect(w, r) || !ClientToScreen(w, &origin)) return -1;
	*r = (Rect){ origin.x, origin.y, origin.x + r->right, origin.y + r->bottom };
	return 0;
}

int SetProcessDPIAware(void) { return 1; }
