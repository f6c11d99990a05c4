/*
 * Stand-in for the Windows DLLs that the widget calls: user32 (FindWindow, SendMessage,
 * PostMessage), kernel32 (GetSystemPowerStatus) and powrprof (PowerEnumerate,
 * PowerReadFriendlyName, PowerGetActiveScheme, PowerSetActiveScheme). Built as libwin32.so;
 * ePM_Widget.exe.config maps the DLL names onto it.
 *
 * Windows are X windows on $DISPLAY. A message is the X ClientMessage that Mono's Windows Forms
 * hands to WndProc: atom _SWF_PostMessageAtom, format 32, data {hwnd, msg, wParam, lParam, reply}.
 * The power status and the power schemes are text files in the folder $STUB_STATE (default
 * stubs/state): power (ACLineStatus BatteryFlag BatteryLifePercent BatteryLifeTime
 * BatteryFullLifeTime), schemes (a GUID and a name a line) and active (the active scheme's GUID).
 */
#include <X11/Xlib.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/time.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define SEND_TIMEOUT_MS 500

typedef struct
{
	uint32_t Data1;
	uint16_t Data2, Data3;
	uint8_t Data4[8];
} GUID;

typedef struct
{
	uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
	uint32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

static Display *dpy;
static int failed;

/* X errors (a window that is gone) make the call fail instead of ending the process. */
static int on_error(Display *d, XErrorEvent *e)
{
	failed = 1;
	return 0;
}

static Display *display(void)
{
	if (!dpy)
		dpy = XOpenDisplay(NULL);
	return dpy;
}

static FILE *state(const char *name, const char *mode)
{
	char path[4096];
	const char *dir = getenv("STUB_STATE");
	snprintf(path, sizeof path, "%s/%s", dir && *dir ? dir : "stubs/state", name);
	return fopen(path, mode);
}

static Window find(Display *d, Window w, const char *title)
{
	char *name = NULL;
	Window root, parent, *kids = NULL, hit = 0;
	unsigned n = 0, i;
	if (XFetchName(d, w, &name) && name)
	{
		int same = !strcmp(name, title);
		XFree(name);
		if (same)
			return w;
	}
	if (!XQueryTree(d, w, &root, &parent, &kids, &n))
		return 0;
	for (i = 0; i < n && !hit; i++)
		hit = find(d, kids[i], title);
	if (kids)
		XFree(kids);
	return hit;
}

/* The first window whose WM_NAME is the title; the class name is not looked at. The result is
   pointer-sized, as callers read it as an HWND or an int. */
intptr_t FindWindow(const char *className, const char *title)
{
	Display *d = display();
	XErrorHandler old;
	Window w;
	if (!d || !title)
		return 0;
	old = XSetErrorHandler(on_error);
	w = find(d, DefaultRootWindow(d), title);
	XSync(d, False);
	XSetErrorHandler(old);
	return (intptr_t)(unsigned)w;
}

static int post(Display *d, long hwnd, long msg, long wParam, long lParam, long reply)
{
	XEvent e;
	XErrorHandler old;
	memset(&e, 0, sizeof e);
	e.xclient.type = ClientMessage;
	e.xclient.window = hwnd;
	e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
	e.xclient.format = 32;
	e.xclient.data.l[0] = hwnd;
	e.xclient.data.l[1] = msg;
	e.xclient.data.l[2] = wParam;
	e.xclient.data.l[3] = lParam;
	e.xclient.data.l[4] = reply;
	failed = 0;
	old = XSetErrorHandler(on_error);
	XSendEvent(d, hwnd, False, NoEventMask, &e);
	XSync(d, False);
	XSetErrorHandler(old);
	return !failed;
}

int PostMessage(int hwnd, int msg, int wParam, int lParam)
{
	Display *d = display();
	return d && hwnd && post(d, (unsigned)hwnd, msg, wParam, lParam, 0);
}

/* Posts the message with a reply window of its own and returns the first data slot of the
   answer that comes to it, or 0 when none comes within SEND_TIMEOUT_MS. */
int SendMessage(int hwnd, int msg, int wParam, int lParam)
{
	static Window reply;
	Display *d = display();
	struct timeval now, end, left;
	XEvent e;
	fd_set fds;
	if (!d || !hwnd)
		return 0;
	if (!reply)
		reply = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 1, 1, 0, 0, 0);
	while (XCheckTypedWindowEvent(d, reply, ClientMessage, &e))
		;
	if (!post(d, (unsigned)hwnd, msg, wParam, lParam, reply))
		return 0;
	gettimeofday(&end, NULL);
	end.tv_usec += SEND_TIMEOUT_MS * 1000;
	end.tv_sec += end.tv_usec / 1000000;
	end.tv_usec %= 1000000;
	for (;;)
	{
		if (XCheckTypedWindowEvent(d, reply, ClientMessage, &e))
			return (int)e.xclient.data.l[0];
		gettimeofday(&now, NULL);
		if (!timercmp(&now, &end, <))
			return 0;
		timersub(&end, &now, &left);
		FD_ZERO(&fds);
		FD_SET(ConnectionNumber(d), &fds);
		select(ConnectionNumber(d) + 1, &fds, NULL, NULL, &left);
	}
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
	long long v[5];
	int n;
	FILE *f = state("power", "r");
	if (!f)
		return 0;
	n = fscanf(f, "%lld %lld %lld %lld %lld", &v[0], &v[1], &v[2], &v[3], &v[4]);
	fclose(f);
	if (n != 5)
		return 0;
	status->ACLineStatus = (uint8_t)v[0];
	status->BatteryFlag = (uint8_t)v[1];
	status->BatteryLifePercent = (uint8_t)v[2];
	status->Reserved1 = 0;
	status->BatteryLifeTime = (uint32_t)v[3];
	status->BatteryFullLifeTime = (uint32_t)v[4];
	return 1;
}

static int parse_guid(const char *text, GUID *g)
{
	unsigned b[8];
	int i;
	if (sscanf(text, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &g->Data1, &g->Data2, &g->Data3,
	           &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
		return 0;
	for (i = 0; i < 8; i++)
		g->Data4[i] = (uint8_t)b[i];
	return 1;
}

/* Reads the index-th line of schemes; name, when given, gets the scheme's name. */
static int scheme(unsigned index, GUID *g, char *name, size_t size)
{
	char line[512];
	int found = 0;
	FILE *f = state("schemes", "r");
	if (!f)
		return 0;
	while (!found && fgets(line, sizeof line, f))
	{
		if (!parse_guid(line, g) || index-- > 0)
			continue;
		found = 1;
		if (name)
		{
			char *start = line + 36 + strspn(line + 36, " \t");
			snprintf(name, size, "%s", start);
			name[strcspn(name, "\r\n")] = 0;
		}
	}
	fclose(f);
	return found;
}

/* Only the schemes themselves are enumerated (ACCESS_SCHEME). */
unsigned PowerEnumerate(void *root, const GUID *schemeGuid, const GUID *subGroup, unsigned access,
                        unsigned index, uint8_t *buffer, uint32_t *size)
{
	GUID g;
	if (!scheme(index, &g, NULL, 0))
		return ERROR_NO_MORE_ITEMS;
	if (!buffer || *size < sizeof g)
	{
		*size = sizeof g;
		return buffer ? ERROR_MORE_DATA : 0;
	}
	memcpy(buffer, &g, sizeof g);
	*size = sizeof g;
	return 0;
}

/* The scheme's name in UTF-16 with its terminator; a null buffer asks for the size. */
unsigned PowerReadFriendlyName(void *root, const GUID *schemeGuid, const GUID *subGroup,
                               const GUID *setting, uint8_t *buffer, uint32_t *size)
{
	char name[512], wide[1026], *in = name, *out = wide;
	size_t inLeft, outLeft = sizeof wide - 2;
	unsigned i;
	int found = 0;
	GUID g;
	iconv_t cd;
	for (i = 0; !found && scheme(i, &g, name, sizeof name); i++)
		found = !memcmp(&g, schemeGuid, sizeof g);
	if (!found)
		return ERROR_FILE_NOT_FOUND;
	inLeft = strlen(name);
	cd = iconv_open("UTF-16LE", "UTF-8");
	iconv(cd, &in, &inLeft, &out, &outLeft);
	iconv_close(cd);
	*out++ = 0;
	*out++ = 0;
	if (!buffer || *size < (uint32_t)(out - wide))
	{
		*size = (uint32_t)(out - wide);
		return buffer ? ERROR_MORE_DATA : 0;
	}
	memcpy(buffer, wide, out - wide);
	*size = (uint32_t)(out - wide);
	return 0;
}

unsigned PowerGetActiveScheme(void *root, GUID **active)
{
	char line[64] = "";
	GUID g;
	FILE *f = state("active", "r");
	if (!f)
		return ERROR_FILE_NOT_FOUND;
	fgets(line, sizeof line, f);
	fclose(f);
	if (!parse_guid(line, &g))
		return ERROR_FILE_NOT_FOUND;
	*active = malloc(sizeof g);
	**active = g;
	return 0;
}

unsigned PowerSetActiveScheme(void *root, const GUID *g)
{
	FILE *f = state("active", "w");
	if (!f)
		return ERROR_FILE_NOT_FOUND;
	fprintf(f, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x\n", g->Data1, g->Data2, g->Data3,
	        g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6],
	        g->Data4[7]);
	fclose(f);
	return 0;
}
