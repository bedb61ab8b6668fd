/* Shared by the native stand-ins: the handles they hand out and the desktop sessions they read.
 * A handle is a small block allocated by the library that opens it and released by kernel32's
 * CloseHandle; it names a process (by process id) or a user token (by user id, with the session it
 * came from). Desktop sessions are those of systemd-logind: one file per session in
 * /run/systemd/sessions (or the folder EVSATIX_SESSIONS_DIR names) holding KEY=value lines, and
 * one file per seat in /run/systemd/seats (or EVSATIX_SEATS_DIR) naming its ACTIVE session. */
#ifndef EVSATIX_HANDLES_H
#define EVSATIX_HANDLES_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HANDLE_PROCESS 1u
#define HANDLE_TOKEN 2u

typedef struct {
    uint32_t id;      /* process id, or user id of a token */
    uint32_t kind;
    uint32_t session; /* the session a token belongs to */
} stub_handle;

static inline stub_handle *stub_handle_new(uint32_t kind, uint32_t id, uint32_t session)
{
    stub_handle *handle = malloc(sizeof *handle);
    if (handle) {
        handle->id = id;
        handle->kind = kind;
        handle->session = session;
    }
    return handle;
}

static inline const char *stub_folder(const char *variable, const char *fallback)
{
    const char *folder = getenv(variable);
    return folder && *folder ? folder : fallback;
}

/* Copies the value of KEY in the file into value; 1 when found. */
static inline int stub_read_key(const char *path, const char *key, char *value, size_t size)
{
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    char line[512];
    size_t length = strlen(key);
    int found = 0;
    while (!found && fgets(line, sizeof line, file)) {
        if (strncmp(line, key, length) == 0 && line[length] == '=') {
            line[strcspn(line, "\n")] = 0;
            snprintf(value, size, "%s", line + length + 1);
            found = 1;
        }
    }
    fclose(file);
    return found;
}

static inline int stub_session_key(uint32_t session, const char *key, char *value, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, "%s/%u", stub_folder("EVSATIX_SESSIONS_DIR", "/run/systemd/sessions"), session);
    return stub_read_key(path, key, value, size);
}

#endif
