/* Stand-in for the user32.dll functions that the program imports, built as a shared library
 * under that DLL's name.
 * ShowWindow: keeps the shown/hidden state of each window handle it is given and returns the
 * previous one, as Windows does (SW_HIDE = 0 hides, any other command shows).
 * FindWindowW: the only window the program looks for is the taskbar ("Shell_TrayWnd"), which
 * exists once the user's desktop has started; here that is a graphical session, told by
 * WAYLAND_DISPLAY or DISPLAY. Strings arrive as UTF-16. */
#include <stdint.h>
#include <stdlib.h>

#define MAX_WINDOWS 16

static void *windows[MAX_WINDOWS];
static int hidden[MAX_WINDOWS];

int ShowWindow(void *hwnd, int cmdShow)
{
    if (!hwnd)
        return 0;
    int slot = -1;
    for (int i = 0; i < MAX_WINDOWS; i++) {
        if (windows[i] == hwnd) { slot = i; break; }
        if (!windows[i] && slot < 0) slot = i;
    }
    if (slot < 0)
        return 0;
    windows[slot] = hwnd;
    int wasVisible = !hidden[slot];
    hidden[slot] = cmdShow == 0;
    return wasVisible;
}

static int equals_utf16(const uint16_t *text, const char *ascii)
{
    if (!text)
        return 0;
    while (*ascii && *text == (uint16_t)*ascii) { text++; ascii++; }
    return *ascii == 0 && *text == 0;
}

static int has_env(const char *name)
{
    const char *value = getenv(name);
    return value && *value;
}

void *FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    (void)windowName;
    if (equals_utf16(className, "Shell_TrayWnd") && (has_env("WAYLAND_DISPLAY") || has_env("DISPLAY")))
        return (void *)1;
    return 0;
}
