/*
 * Stand-in for user32.dll's mouse_event, which the server calls through DllImport and which
 * does not exist off Windows. Mono loads this library for "user32.dll" when it is named
 * libuser32.so beside the exe; it moves and clicks the X pointer of $DISPLAY through XTest.
 * Built by the server's project: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst
 */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

#define MOUSEEVENTF_MOVE 0x0001
#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP 0x0040
#define MOUSEEVENTF_ABSOLUTE 0x8000

static Display *display;

/* Absolute coordinates run 0..0xFFFF over the screen, relative ones are pixels. */
void mouse_event(unsigned int flags, int dx, int dy, unsigned int data, void *extra)
{
	if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
		return;

	if (flags & MOUSEEVENTF_MOVE) {
		if (flags & MOUSEEVENTF_ABSOLUTE) {
			Screen *screen = DefaultScreenOfDisplay(display);
			XTestFakeMotionEvent(display, -1, (int)((long)dx * WidthOfScreen(screen) / 65536),
				(int)((long)dy * HeightOfScreen(screen) / 65536), CurrentTime);
		} else if (dx != 0 || dy != 0) {
			XTestFakeRelativeMotionEvent(display, dx, dy, CurrentTime);
		}
	}
	if (flags & MOUSEEVENTF_LEFTDOWN)
		XTestFakeButtonEvent(display, 1, True, CurrentTime);
	if (flags & MOUSEEVENTF_LEFTUP)
		XTestFakeButtonEvent(display, 1, False, CurrentTime);
	if (flags & MOUSEEVENTF_MIDDLEDOWN)
		XTestFakeButtonEvent(display, 2, True, CurrentTime);
	if (flags & MOUSEEVENTF_MIDDLEUP)
		XTestFakeButtonEvent(display, 2, False, CurrentTime);
	if (flags & MOUSEEVENTF_RIGHTDOWN)
		XTestFakeButtonEvent(display, 3, True, CurrentTime);
	if (flags & MOUSEEVENTF_RIGHTUP)
		XTestFakeButtonEvent(display, 3, False, CurrentTime);
	XFlush(display);
}
