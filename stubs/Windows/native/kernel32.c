/* Stand-in for the kernel32.dll functions that the program imports, built as a shared library
 * under that DLL's name. Errors are reported through errno, which .NET reads as the last Win32
 * error of a SetLastError import.
 * GetConsoleWindow: a process has a console window when one of its standard streams is a
 * terminal; the handle is the terminal's descriptor plus one.
 * GetNamedPipeClientProcessId: a pipe is a Unix socket here; the peer's process id comes from
 * SO_PEERCRED.
 * OpenProcess / QueryFullProcessImageNameW / CloseHandle: a process handle holds a process id
 * that /proc knows; its image is the target of /proc/<pid>/exe, returned as UTF-16. */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct { uint32_t pid; } process_handle;

void *GetConsoleWindow(void)
{
    for (intptr_t fd = 0; fd <= 2; fd++)
        if (isatty((int)fd))
            return (void *)(fd + 1);
    return 0;
}

int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *clientProcessId)
{
    struct ucred cred;
    socklen_t length = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &length) != 0)
        return 0;
    *clientProcessId = (uint32_t)cred.pid;
    return 1;
}

void *OpenProcess(uint32_t desiredAccess, int inheritHandle, uint32_t processId)
{
    (void)desiredAccess; (void)inheritHandle;
    char path[64];
    struct stat info;
    snprintf(path, sizeof path, "/proc/%u", processId);
    if (stat(path, &info) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    process_handle *handle = malloc(sizeof *handle);
    handle->pid = processId;
    return handle;
}

int QueryFullProcessImageNameW(process_handle *process, uint32_t flags, uint16_t *exeName, int *size)
{
    (void)flags;
    char link[64], target[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%u/exe", process->pid);
    ssize_t length = readlink(link, target, sizeof target - 1);
    if (length < 0)
        return 0;
    target[length] = 0;

    /* UTF-8 to UTF-16, one code unit per character outside the surrogate range. */
    int written = 0;
    for (const unsigned char *p = (const unsigned char *)target; *p;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? (0x3F >> extra) : 0x7F;
        while (extra-- > 0 && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        int units = c > 0xFFFF ? 2 : 1;
        if (written + units + 1 > *size) {
            errno = ERROR_INSUFFICIENT_BUFFER;
            return 0;
        }
        if (units == 2) {
            c -= 0x10000;
            exeName[written++] = (uint16_t)(0xD800 | (c >> 10));
            exeName[written++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            exeName[written++] = (uint16_t)c;
        }
    }
    exeName[written] = 0;
    *size = written;
    return 1;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
