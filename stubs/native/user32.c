/*
 * Stands in for the Windows system DLLs under Mono: the user32 calls, answered from the X server
 * (focus, key map, window geometry) through the library's own display connection.
 */
#include <pthread.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include "win32.h"

static pthread_mutex_t display_mutex = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

Display *win32_display_lock(void)
{
	pthread_mutex_lock(&display_mutex);
	if (!display)
		display = XOpenDisplay(NULL);
	return display;
}

void win32_display_unlock(void)
{
	pthread_mutex_unlock(&display_mutex);
}

/* Mono gives the X focus to a form's outer window; the form's handle is its first child. */
void *GetForegroundWindow(void)
{
	Window focus = None, root, parent, *children = NULL, result = None;
	unsigned count = 0;
	int revert;
	Display *d = win32_display_lock();
	if (d) {
		XGetInputFocus(d, &focus, &revert);
		if (focus != None && focus != PointerRoot &&
		    XQueryTree(d, focus, &root, &parent, &children, &count)) {
			result = count ? children[0] : focus;
			if (children)
				XFree(children);
		}
	}
	win32_display_unlock();
	return (void *)(uintptr_t)result;
}

void *GetDesktopWindow(void)
{
	Display *d = win32_display_lock();
	Window root = d ? DefaultRootWindow(d) : None;
	win32_display_unlock();
	return (void *)(uintptr_t)root;
}

typedef struct { int left, top, right, bottom; } RECT;

int GetWindowRect(void *hwnd, RECT *rect)
{
	XWindowAttributes attributes;
	Window child;
	int ok = 0;
	Display *d = win32_display_lock();
	if (d && XGetWindowAttributes(d, (Window)(uintptr_t)hwnd, &attributes) &&
	    XTranslateCoordinates(d, (Window)(uintptr_t)hwnd, attributes.root, 0, 0, &rect->left, &rect->top, &child)) {
		rect->right = rect->left + attributes.width;
		rect->bottom = rect->top + attributes.height;
		ok = 1;
	}
	win32_display_unlock();
	return ok;
}

/* The update region lives in Mono's own connection, so it reads as empty here. */
int GetUpdateRect(void *hwnd, RECT *rect, int erase)
{
	if (rect)
		rect->left = rect->top = rect->right = rect->bottom = 0;
	return 0;
}

/* The input queue is Mono's, so no input is reported as waiting. */
int GetInputState(void)
{
	return 0;
}

/* Window device contexts are not handed out: the window's Graphics is the way to draw on it. */
void *GetDC(void *hwnd) { return NULL; }
void *GetWindowDC(void *hwnd) { return NULL; }
int ReleaseDC(void *hwnd, void *hdc) { return 0; }
void *BeginPaint(void *hwnd, void *paint) { return NULL; }
int EndPaint(void *hwnd, void *paint) { return 1; }

static const struct { unsigned char vk; KeySym sym; } keys[] = {
	{0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return}, {0x0D, XK_KP_Enter},
	{0x10, XK_Shift_L}, {0x10, XK_Shift_R}, {0x11, XK_Control_L}, {0x11, XK_Control_R},
	{0x12, XK_Alt_L}, {0x12, XK_Alt_R}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape},
	{0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
	{0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print},
	{0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
	{0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
	{0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock},
	{0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
	{0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma},
	{0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft},
	{0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
};

static int key_down(Display *d, const char *map, KeySym sym)
{
	KeyCode code = XKeysymToKeycode(d, sym);
	return code && (map[code / 8] & (1 << (code % 8)));
}

/* Keys are virtual-key codes; the three mouse buttons are read from the pointer. */
short GetAsyncKeyState(int key)
{
	char map[32];
	int vk = key & 0xFF, down = 0;
	unsigned i;
	Display *d = win32_display_lock();
	if (d) {
		if (vk == 0x01 || vk == 0x02 || vk == 0x04) {
			Window root, child;
			int rx, ry, wx, wy;
			unsigned mask = 0;
			XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
			down = mask & (vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : Button2Mask);
		} else {
			XQueryKeymap(d, map);
			if (vk >= 'A' && vk <= 'Z')
				down = key_down(d, map, XK_a + vk - 'A');
			else if (vk >= '0' && vk <= '9')
				down = key_down(d, map, XK_0 + vk - '0');
			else if (vk >= 0x60 && vk <= 0x69)
				down = key_down(d, map, XK_KP_0 + vk - 0x60);
			else if (vk >= 0x70 && vk <= 0x87)
				down = key_down(d, map, XK_F1 + vk - 0x70);
			for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
				if (keys[i].vk == vk)
					down |= key_down(d, map, keys[i].sym);
		}
	}
	win32_display_unlock();
	return down ? (short)0x8000 : 0;
}

#define EM_FORMATRANGE 0x439

/* EM_FORMATRANGE answers that the whole range it was given fits; other messages go unhandled. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
	if (msg == EM_FORMATRANGE && lparam)
		return *(int *)(lparam + 2 * sizeof(void *) + 2 * sizeof(RECT) + sizeof(int));
	return 0;
}

/* There is no sound device: the beep reports success. */
int MessageBeep(unsigned type)
{
	return 1;
}
