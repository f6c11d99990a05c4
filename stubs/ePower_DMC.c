/*
 * Stand-in for the suite's power service ePower_DMC, built as stubs/ePower/ePower_DMC.exe: an X
 * window titled ePower_DMC that keeps the windows registered with 0x700 (wParam: the window) and
 * forgets them on 0x701, answers 0x800 from the power status of $STUB_STATE, and about once a
 * second posts 0x900 to the registered windows when the status (wParam 4, 12 with the minutes
 * left, 14 with the percentage) or the active scheme (wParam 1) changed.
 * Started with another title as its argument, for instance "Alririo Empowering Technology" for the
 * suite's main window, it only prints what it gets. Either way it prints each message it receives
 * as "message wParam lParam".
 */
#include <X11/Xlib.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <time.h>

#define MAX_WIDGETS 64
#define getBatRemainingTime 1 /* GET_WIDGET_DATA_PARAM.eDM_UI_PARAM_getBatRemainingTime */
#define getBatLifeTime 2      /* GET_WIDGET_DATA_PARAM.eDM_UI_PARAM_getBatLifeTime */

typedef struct
{
	uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
	uint32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* From libwin32.so, the Windows stand-in. */
int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status);
unsigned PowerGetActiveScheme(void *root, uint8_t **active);

static Display *d;
static Atom postAtom;
static long widgets[MAX_WIDGETS];
static int widgetCount;

static int ignore_error(Display *display, XErrorEvent *e)
{
	return 0;
}

static void send(Window to, long d0, long d1, long d2, long d3)
{
	XEvent e;
	memset(&e, 0, sizeof e);
	e.xclient.type = ClientMessage;
	e.xclient.window = to;
	e.xclient.message_type = postAtom;
	e.xclient.format = 32;
	e.xclient.data.l[0] = d0;
	e.xclient.data.l[1] = d1;
	e.xclient.data.l[2] = d2;
	e.xclient.data.l[3] = d3;
	XSendEvent(d, to, False, NoEventMask, &e);
	XFlush(d);
}

static void notify(long wParam, long lParam)
{
	int i;
	for (i = 0; i < widgetCount; i++)
		send(widgets[i], widgets[i], 0x900, wParam, lParam);
}

/* The answer to 0x800: the percentage (0xFFFFFFFF with no battery or an unknown charge), or the
   minutes of battery life left. */
static long answer(long wParam)
{
	SYSTEM_POWER_STATUS s;
	if (!GetSystemPowerStatus(&s))
		return 0;
	if (wParam == getBatRemainingTime)
		return (s.BatteryFlag == 128 || s.BatteryLifePercent == 255) ? 0xFFFFFFFFL : s.BatteryLifePercent;
	if (wParam == getBatLifeTime)
		return s.BatteryLifeTime / 60;
	return 0;
}

static void receive(XClientMessageEvent *m, int service)
{
	long msg = m->data.l[1], wParam = (uint32_t)m->data.l[2], lParam = m->data.l[3], result = 0;
	int i;
	printf("0x%lx %ld %ld\n", msg, wParam, lParam);
	if (service && msg == 0x700 && widgetCount < MAX_WIDGETS)
	{
		for (i = 0; i < widgetCount && widgets[i] != wParam; i++)
			;
		if (i == widgetCount)
			widgets[widgetCount++] = wParam;
		result = 1;
	}
	else if (service && msg == 0x701)
	{
		for (i = 0; i < widgetCount; i++)
			if (widgets[i] == wParam)
				widgets[i--] = widgets[--widgetCount];
		result = 1;
	}
	else if (service && msg == 0x800)
		result = answer(wParam);
	if (m->data.l[4])
		send(m->data.l[4], result, 0, 0, 0);
}

int main(int argc, char **argv)
{
	const char *title = argc > 1 ? argv[1] : "ePower_DMC";
	int service = !strcmp(title, "ePower_DMC");
	SYSTEM_POWER_STATUS status, last;
	uint8_t *active = NULL, lastActive[16] = {0};
	time_t polled = 0;
	Window w;
	XEvent e;
	fd_set fds;
	struct timeval wait;

	setvbuf(stdout, NULL, _IOLBF, 0);
	if (!(d = XOpenDisplay(NULL)))
	{
		fprintf(stderr, "ePower_DMC: cannot open display\n");
		return 1;
	}
	XSetErrorHandler(ignore_error);
	postAtom = XInternAtom(d, "_SWF_PostMessageAtom", False);
	w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 1, 1, 0, 0, 0);
	XStoreName(d, w, title);
	XFlush(d);
	memset(&last, 0, sizeof last);
	GetSystemPowerStatus(&last);
	if (!PowerGetActiveScheme(NULL, &active))
	{
		memcpy(lastActive, active, 16);
		free(active);
	}
	for (;;)
	{
		while (XPending(d))
		{
			XNextEvent(d, &e);
			if (e.type == ClientMessage && e.xclient.message_type == postAtom)
				receive(&e.xclient, service);
		}
		if (service && time(NULL) != polled)
		{
			polled = time(NULL);
			memset(&status, 0, sizeof status);
			if (GetSystemPowerStatus(&status) && memcmp(&status, &last, sizeof status))
			{
				last = status;
				notify(4, 0);
				notify(12, status.BatteryLifeTime / 60);
				notify(14, status.BatteryLifePercent);
			}
			if (!PowerGetActiveScheme(NULL, &active))
			{
				if (memcmp(active, lastActive, 16))
				{
					memcpy(lastActive, active, 16);
					notify(1, 0);
				}
				free(active);
			}
		}
		FD_ZERO(&fds);
		FD_SET(ConnectionNumber(d), &fds);
		wait.tv_sec = 0;
		wait.tv_usec = 250000;
		select(ConnectionNumber(d) + 1, &fds, NULL, NULL, &wait);
	}
}
