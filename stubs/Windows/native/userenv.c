/* Stand-in for the userenv.dll functions that the program imports, built as a shared library
 * under that DLL's name.
 * CreateEnvironmentBlock: the environment a user's programs start with, as a UTF-16 block of
 * NAME=value strings ending in an empty one: the user's HOME, USER, LOGNAME and SHELL from the
 * password database, a plain PATH, the runtime folder and session bus of systemd for that user,
 * and the display of the token's session (DISPLAY, or WAYLAND_DISPLAY for a Wayland session). With
 * inherit set, this process's environment comes first. DestroyEnvironmentBlock releases it. */
#define _GNU_SOURCE
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "handles.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_SUCH_USER 1317

extern char **environ;

typedef struct {
    uint16_t *data;
    size_t length, capacity;
} block;

static int append(block *b, const char *text)
{
    size_t needed = b->length + strlen(text) + 2;
    if (needed > b->capacity) {
        size_t capacity = needed * 2;
        uint16_t *data = realloc(b->data, capacity * sizeof *data);
        if (!data)
            return 0;
        b->data = data;
        b->capacity = capacity;
    }
    /* UTF-8 to UTF-16: never more code units than bytes. */
    for (const unsigned char *p = (const unsigned char *)text; *p;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? (0x3F >> extra) : 0x7F;
        while (extra-- > 0 && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        if (c > 0xFFFF) {
            c -= 0x10000;
            b->data[b->length++] = (uint16_t)(0xD800 | (c >> 10));
            b->data[b->length++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            b->data[b->length++] = (uint16_t)c;
        }
    }
    b->data[b->length++] = 0;
    return 1;
}

static int append_pair(block *b, const char *name, const char *value)
{
    char text[1024];
    snprintf(text, sizeof text, "%s=%s", name, value);
    return append(b, text);
}

int CreateEnvironmentBlock(void **environment, stub_handle *token, int inherit)
{
    if (!environment || (token && token->kind != HANDLE_TOKEN)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    block b = {0, 0, 0};
    int ok = 1;
    if (inherit)
        for (char **variable = environ; ok && *variable; variable++)
            ok = append(&b, *variable);
    if (token) {
        struct passwd *user = getpwuid((uid_t)token->id);
        if (!user) {
            free(b.data);
            errno = ERROR_NO_SUCH_USER;
            return 0;
        }
        char text[512], value[256];
        ok = ok && append_pair(&b, "HOME", user->pw_dir) && append_pair(&b, "USER", user->pw_name) &&
             append_pair(&b, "LOGNAME", user->pw_name) && append_pair(&b, "SHELL", user->pw_shell) &&
             append_pair(&b, "PATH", "/usr/local/bin:/usr/bin:/bin");
        snprintf(text, sizeof text, "/run/user/%u", token->id);
        ok = ok && append_pair(&b, "XDG_RUNTIME_DIR", text);
        snprintf(text, sizeof text, "unix:path=/run/user/%u/bus", token->id);
        ok = ok && append_pair(&b, "DBUS_SESSION_BUS_ADDRESS", text);
        if (ok && stub_session_key(token->session, "DISPLAY", value, sizeof value) && *value)
            ok = append_pair(&b, "DISPLAY", value);
        if (ok && stub_session_key(token->session, "TYPE", value, sizeof value) && strcmp(value, "wayland") == 0)
            ok = append_pair(&b, "WAYLAND_DISPLAY", "wayland-0");
    }
    ok = ok && append(&b, "");
    if (!ok) {
        free(b.data);
        errno = ENOMEM;
        return 0;
    }
    *environment = b.data;
    return 1;
}

int DestroyEnvironmentBlock(void *environment)
{
    free(environment);
    return 1;
}
