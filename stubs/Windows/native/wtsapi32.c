/* Stand-in for the wtsapi32.dll functions that the program imports, built as a shared library
 * under that DLL's name. A Windows session is a systemd-logind session here (handles.h), known by
 * its numeric id. Errors are reported through errno, which .NET reads as the last Win32 error.
 * WTSQuerySessionInformationA: the session's user name (USER), its domain (this machine's name, as
 * for a local account), its id, or its connect state (WTSActive for an active session,
 * WTSDisconnected for one that is logged in but not in front, else WTSInit); text comes back as
 * single-byte characters with the terminating zero counted in the length.
 * WTSFreeMemory releases what a query returned.
 * WTSQueryUserToken: a token for the session's user (UID); only root may take another user's. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "handles.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_PRIVILEGE_NOT_HELD 1314

enum { WTSSessionId = 4, WTSUserName = 5, WTSDomainName = 7, WTSConnectState = 8 };
enum { WTSActive = 0, WTSDisconnected = 4, WTSInit = 9 };

static int return_text(const char *text, char **buffer, uint32_t *bytes)
{
    size_t length = strlen(text) + 1;
    *buffer = malloc(length);
    if (!*buffer)
        return 0;
    memcpy(*buffer, text, length);
    *bytes = (uint32_t)length;
    return 1;
}

static int return_number(int32_t number, char **buffer, uint32_t *bytes)
{
    *buffer = malloc(sizeof number);
    if (!*buffer)
        return 0;
    memcpy(*buffer, &number, sizeof number);
    *bytes = sizeof number;
    return 1;
}

int WTSQuerySessionInformationA(void *server, uint32_t sessionId, int infoClass, char **buffer, uint32_t *bytes)
{
    (void)server;
    char value[256];
    *buffer = 0;
    *bytes = 0;
    if (!stub_session_key(sessionId, "UID", value, sizeof value)) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    switch (infoClass) {
    case WTSSessionId:
        return return_number((int32_t)sessionId, buffer, bytes);
    case WTSUserName:
        return return_text(stub_session_key(sessionId, "USER", value, sizeof value) ? value : "", buffer, bytes);
    case WTSDomainName: {
        char host[256] = "";
        gethostname(host, sizeof host - 1);
        host[strcspn(host, ".")] = 0;
        return return_text(host, buffer, bytes);
    }
    case WTSConnectState: {
        int32_t state = WTSInit;
        if (stub_session_key(sessionId, "STATE", value, sizeof value))
            state = strcmp(value, "active") == 0 ? WTSActive : strcmp(value, "online") == 0 ? WTSDisconnected : WTSInit;
        return return_number(state, buffer, bytes);
    }
    default:
        errno = ERROR_NOT_SUPPORTED;
        return 0;
    }
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSQueryUserToken(uint32_t sessionId, void **token)
{
    char value[64];
    if (!token) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!stub_session_key(sessionId, "UID", value, sizeof value)) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    uint32_t uid = (uint32_t)strtoul(value, 0, 10);
    if (geteuid() != 0 && geteuid() != uid) {
        errno = ERROR_PRIVILEGE_NOT_HELD;
        return 0;
    }
    *token = stub_handle_new(HANDLE_TOKEN, uid, sessionId);
    return *token != 0;
}
