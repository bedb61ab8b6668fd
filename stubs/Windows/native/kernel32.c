/* Stand-in for the kernel32.dll functions that the program imports, built as a shared library
 * under that DLL's name. Errors are reported through errno, which .NET reads as the last Win32
 * error of a SetLastError import.
 * GetConsoleWindow: a process has a console window when one of its standard streams is a
 * terminal; the handle is the terminal's descriptor plus one.
 * GetNamedPipeClientProcessId: a pipe is a Unix socket here; the peer's process id comes from
 * SO_PEERCRED.
 * OpenProcess / QueryFullProcessImageNameW / CloseHandle: a process handle holds a process id
 * that /proc knows; its image is the target of /proc/<pid>/exe, returned as UTF-16. CloseHandle
 * releases any handle the stand-ins hand out (handles.h).
 * TerminateProcess kills the process; WaitForSingleObject waits for a process to end, reaping it
 * when it is this process's child.
 * WTSGetActiveConsoleSessionId: the session that is active on seat0, or 0xFFFFFFFF. */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>
#include <signal.h>
#include <time.h>
#include <sys/wait.h>
#include "handles.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define INVALID_SESSION 0xFFFFFFFFu

typedef stub_handle process_handle;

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
    return stub_handle_new(HANDLE_PROCESS, processId, 0);
}

int QueryFullProcessImageNameW(process_handle *process, uint32_t flags, uint16_t *exeName, int *size)
{
    (void)flags;
    char link[64], target[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%u/exe", process->id);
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

int TerminateProcess(process_handle *process, uint32_t exitCode)
{
    (void)exitCode;
    if (!process || process->kind != HANDLE_PROCESS) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    return kill((pid_t)process->id, SIGKILL) == 0;
}

uint32_t WaitForSingleObject(process_handle *process, uint32_t milliseconds)
{
    if (!process || process->kind != HANDLE_PROCESS) {
        errno = ERROR_INVALID_PARAMETER;
        return WAIT_FAILED;
    }
    struct timespec start, now, pause = {0, 10 * 1000 * 1000};
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        int status;
        pid_t reaped = waitpid((pid_t)process->id, &status, WNOHANG);
        if (reaped == (pid_t)process->id)
            return WAIT_OBJECT_0;
        if (reaped < 0 && kill((pid_t)process->id, 0) != 0 && errno == ESRCH)
            return WAIT_OBJECT_0;
        clock_gettime(CLOCK_MONOTONIC, &now);
        long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (milliseconds != INFINITE && elapsed >= (long)milliseconds)
            return WAIT_TIMEOUT;
        nanosleep(&pause, 0);
    }
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    char path[512], value[64];
    snprintf(path, sizeof path, "%s/seat0", stub_folder("EVSATIX_SEATS_DIR", "/run/systemd/seats"));
    if (!stub_read_key(path, "ACTIVE", value, sizeof value))
        return INVALID_SESSION;
    char *end;
    unsigned long id = strtoul(value, &end, 10);
    return *value && !*end ? (uint32_t)id : INVALID_SESSION;
}
