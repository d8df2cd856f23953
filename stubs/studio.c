/*
 * Stand-in for the Studio editor: a top-level window titled from its first argument that holds one
 * child viewport window of the given width and height, repainted so that every frame changes. On
 * SIGUSR1 it narrows the viewport, as a user resizing the editor's panels would. Runs until killed.
 * Usage: studio TITLE WIDTH HEIGHT
 */
#include <X11/Xlib.h>
#include <signal.h>
#include <stdlib.h>
#include <unistd.h>

static volatile sig_atomic_t resize;
static void on_resize(int signal) { resize = 1; }

int main(int argc, char **argv)
{
	Display *d = XOpenDisplay(NULL);
	if (argc < 4 || !d) return 2;
	int width = atoi(argv[2]), height = atoi(argv[3]);
	Window top = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, width + 200, height + 100, 0, 0, 0x303030);
	Window viewport = XCreateSimpleWindow(d, top, 120, 60, width, height, 0, 0, 0);
	XStoreName(d, top, argv[1]);
	XMapWindow(d, viewport);
	XMapWindow(d, top);
	GC gc = XCreateGC(d, viewport, 0, NULL);
	signal(SIGUSR1, on_resize);
	for (unsigned long frame = 0;; frame++) {
		if (resize) { resize = 0; XResizeWindow(d, viewport, width -= 40, height); }
		XSetForeground(d, gc, frame * 0x030507 & 0xffffff);
		XFillRectangle(d, viewport, gc, 0, 0, width, height);
		XFlush(d);
		usleep(20000);
	}
}
