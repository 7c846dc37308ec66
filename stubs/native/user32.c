/*
 * Stand-in for user32.dll, for running the program under Mono on Linux (mapped by
 * MiveNix-Win7.exe.config for the window's calls and by MiveNix.Core.dll.config for the core's).
 * Only the three functions the sources declare:
 *
 *   WindowFromPoint: the X11 window under the screen point, asked of the X server over its own
 *   connection. Mono's Windows Forms use X11 window ids as handles, so Control.FromChildHandle
 *   finds the control under the mouse. NULL when there is no display or nothing but the root
 *   window is there.
 *   SendMessage: cannot deliver anything: Mono's windows take no Win32 messages from native code.
 *   It returns 0, what Windows returns for a message the window does not handle (so
 *   EM_SETCUEBANNER shows no cue text).
 *   GetLastInputInfo: the X server's idle time (the MIT-SCREEN-SAVER extension's query), taken
 *   from the tick count now to give the tick of the last keyboard or mouse input. Ticks are
 *   GetTickCount milliseconds, on the clock Mono's Environment.TickCount reads
 *   (CLOCK_MONOTONIC_COARSE; a finer clock can run ahead of it and give a negative idle time).
 *   It fails (returns 0) with no display or where the server lacks the extension.
 */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <xcb/xcb.h>
#include <xcb/screensaver.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static uint32_t tick_count(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint32_t)(ts.tv_sec * 1000ULL + ts.tv_nsec / 1000000);
}

intptr_t SendMessage(void *hwnd, int msg, void *wParam, const uint16_t *lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

static xcb_connection_t *x;
static xcb_window_t root;

/* The X server's connection and the screen's root window, made at the first call; 0 without a display. */
static int connect_x(void)
{
    if (!x) {
        int screen;
        xcb_connection_t *c = xcb_connect(NULL, &screen);
        if (xcb_connection_has_error(c)) { xcb_disconnect(c); return 0; }
        xcb_screen_iterator_t it = xcb_setup_roots_iterator(xcb_get_setup(c));
        for (; screen > 0 && it.rem; screen--) xcb_screen_next(&it);
        root = it.data->root;
        x = c;
    }
    return 1;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (!info || info->cbSize != sizeof *info || !connect_x()) return 0;
    const xcb_query_extension_reply_t *ext = xcb_get_extension_data(x, &xcb_screensaver_id);
    if (!ext || !ext->present) return 0;
    xcb_screensaver_query_info_reply_t *r = xcb_screensaver_query_info_reply(x, xcb_screensaver_query_info(x, root), NULL);
    if (!r) return 0;
    info->dwTime = tick_count() - r->ms_since_user_input;
    free(r);
    return 1;
}

void *WindowFromPoint(POINT point)
{
    if (!connect_x()) return NULL;
    /* Down from the root, through the mapped child that holds the point, to the deepest one. */
    xcb_window_t w = root;
    for (;;) {
        xcb_translate_coordinates_reply_t *r = xcb_translate_coordinates_reply(
            x, xcb_translate_coordinates(x, root, w, (int16_t)point.x, (int16_t)point.y), NULL);
        xcb_window_t child = r ? r->child : XCB_NONE;
        free(r);
        if (child == XCB_NONE) break;
        w = child;
    }
    return w == root ? NULL : (void *)(uintptr_t)w;
}
