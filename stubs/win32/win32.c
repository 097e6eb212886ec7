/*
 * Stand-in for the Windows API functions that src/Utils/Win32.cs imports from user32.dll and
 * kernel32.dll (and that the parent program's stand-in uses). Linux has no Windows session, so
 * the X server plays it: a registered window message is 0xC000 + the X atom of its name, a
 * global atom is the X atom of its text, and a posted message is an X ClientMessage of type
 * "_SWF_PostMessageAtom", which Mono's Windows Forms driver hands to the window's WndProc.
 * src/App.config maps the DLL names to this library.
 */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previous_handler)(Display *, XErrorEvent *);
static int failed;

/* Errors of this library's own connection are noted; those of other connections (Mono's) go to
 * the handler that was there before. */
static int on_error(Display *d, XErrorEvent *e)
{
	if (d == display) {
		failed = 1;
		return 0;
	}
	return previous_handler ? previous_handler(d, e) : 0;
}

/* Locks and opens the connection; every call ends with end_call. */
static Display *begin_call(void)
{
	pthread_mutex_lock(&lock);
	if (display == NULL)
		display = XOpenDisplay(NULL);
	failed = 0;
	if (display != NULL)
		previous_handler = XSetErrorHandler(on_error);
	return display;
}

/* Waits for the server's answer to the requests made, so that an error is seen; true if none. */
static int end_call(void)
{
	int ok = display != NULL;
	if (ok) {
		XSync(display, False);
		XSetErrorHandler(previous_handler);
		ok = !failed;
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

static char *utf16_to_utf8(const WCHAR *s)
{
	size_t n = 0, i = 0;
	while (s[n]) n++;
	char *out = malloc(n * 3 + 1), *p = out;
	for (; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
		else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
	}
	*p = 0;
	return out;
}

/* Copies UTF-8 text into a UTF-16 buffer of size units, terminated; returns the units copied. */
static int utf8_to_utf16(const unsigned char *s, WCHAR *buffer, int size)
{
	int n = 0;
	while (*s && n < size - 1) {
		uint32_t c = *s++;
		if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
		else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
		else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *s++ & 0x3F; }
		if (c >= 0x10000) {
			if (n + 2 >= size) break;
			c -= 0x10000;
			buffer[n++] = 0xD800 + (c >> 10);
			c = 0xDC00 + (c & 0x3FF);
		}
		buffer[n++] = c;
	}
	if (size > 0) buffer[n] = 0;
	return n;
}

int RegisterWindowMessage(const char *name)
{
	Atom atom = 0;
	Display *d = begin_call();
	if (d != NULL) atom = XInternAtom(d, name, False);
	return end_call() && atom ? 0xC000 + (int)atom : 0;
}

uint16_t GlobalAddAtom(const WCHAR *text)
{
	Atom atom = 0;
	char *name = utf16_to_utf8(text);
	Display *d = begin_call();
	if (d != NULL) atom = XInternAtom(d, name, False);
	free(name);
	return end_call() ? (uint16_t)atom : 0;
}

int GlobalGetAtomName(uint16_t atom, WCHAR *buffer, int size)
{
	char *name = NULL;
	int n = 0;
	Display *d = begin_call();
	if (d != NULL && atom != 0) name = XGetAtomName(d, atom);
	if (end_call() && name != NULL) n = utf8_to_utf16((const unsigned char *)name, buffer, size);
	if (name != NULL) XFree(name);
	return n;
}

static int send_message(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
	Display *d = begin_call();
	if (d != NULL) {
		XEvent e;
		memset(&e, 0, sizeof e);
		e.xclient.type = ClientMessage;
		e.xclient.display = d;
		e.xclient.window = (Window)hwnd;
		e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
		e.xclient.format = 32;
		e.xclient.data.l[0] = hwnd;
		e.xclient.data.l[1] = msg;
		e.xclient.data.l[2] = wparam;
		e.xclient.data.l[3] = lparam;
		if (!XSendEvent(d, (Window)hwnd, False, NoEventMask, &e)) failed = 1;
	}
	return end_call();
}

int PostMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
	return send_message(hwnd, msg, wparam, lparam);
}

int SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
	if (hwnd != 0) send_message(hwnd, msg, wparam, lparam);
	return 0;
}

/* No other viewer is in the chain. */
intptr_t SetClipboardViewer(intptr_t hwnd)
{
	(void)hwnd;
	return 0;
}

/* Nothing else is in the chain, so leaving it changes nothing. */
int ChangeClipboardChain(intptr_t remove, intptr_t next)
{
	(void)remove;
	(void)next;
	return 1;
}

int SetForegroundWindow(intptr_t hwnd)
{
	Display *d = begin_call();
	if (d != NULL && hwnd != 0) XRaiseWindow(d, (Window)hwnd);
	end_call();
	return 1;
}

/* Linux has no short names: the long name is the path itself. Mono passes LPTStr strings as
 * UTF-8 here. */
int GetLongPathName(const char *path, char *buffer, int size)
{
	int n = strlen(path);
	if (n >= size) return n + 1;
	memcpy(buffer, path, n + 1);
	return n;
}
