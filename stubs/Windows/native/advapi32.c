/* Stand-in for the advapi32.dll functions that the program imports, built as a shared library
 * under that DLL's name. Errors are reported through errno, which .NET reads as the last Win32
 * error. Handles are those of handles.h.
 * DuplicateTokenEx: a copy of a user token.
 * CreateProcessAsUserW: starts the program as the token's user (changing user needs root), in its
 * home folder unless a folder is given, with the given UTF-16 environment block (or this
 * process's), its arguments split from the UTF-16 command line by the rules of the Microsoft C
 * runtime (the first is the program's own name). The process handle names the new process; there
 * is no thread handle. A program that cannot be started fails the call with its errno. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>
#include "handles.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_SUCH_USER 1317
#define CREATE_UNICODE_ENVIRONMENT 0x00000400u

typedef struct {
    void *hProcess;
    void *hThread;
    uint32_t dwProcessId;
    uint32_t dwThreadId;
} PROCESS_INFORMATION;

extern char **environ;

int DuplicateTokenEx(stub_handle *existing, uint32_t access, void *attributes, int level, int type, stub_handle **token)
{
    (void)access; (void)attributes; (void)level; (void)type;
    if (!existing || existing->kind != HANDLE_TOKEN || !token) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *token = stub_handle_new(HANDLE_TOKEN, existing->id, existing->session);
    return *token != 0;
}

/* UTF-16 (length units, or up to the zero when length is -1) to a new UTF-8 string. */
static char *to_utf8(const uint16_t *text, long length)
{
    if (!text)
        return 0;
    if (length < 0)
        for (length = 0; text[length]; length++)
            ;
    char *out = malloc((size_t)length * 3 + 1), *p = out;
    if (!out)
        return 0;
    for (long i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* Splits a command line as the Microsoft C runtime does: white space separates arguments,
 * quotes group them, 2n backslashes before a quote give n backslashes and the quote's meaning,
 * 2n+1 give n backslashes and a literal quote; other backslashes are literal. */
static char **split_command_line(const char *line)
{
    size_t count = 0, capacity = 8;
    char **argv = malloc(capacity * sizeof *argv);
    const char *p = line;
    while (argv && *p) {
        while (*p == ' ' || *p == '\t')
            p++;
        if (!*p)
            break;
        char *argument = malloc(strlen(p) + 1), *out = argument;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            size_t backslashes = 0;
            while (*p == '\\') {
                backslashes++;
                p++;
            }
            if (*p == '"') {
                for (size_t i = 0; i < backslashes / 2; i++)
                    *out++ = '\\';
                if (backslashes % 2) {
                    *out++ = '"';
                } else if (quoted && p[1] == '"') {
                    *out++ = '"';
                    p++;
                } else {
                    quoted = !quoted;
                }
                p++;
            } else {
                for (size_t i = 0; i < backslashes; i++)
                    *out++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t')))
                    *out++ = *p++;
            }
        }
        *out = 0;
        if (count + 2 > capacity) {
            capacity *= 2;
            argv = realloc(argv, capacity * sizeof *argv);
        }
        argv[count++] = argument;
    }
    if (argv)
        argv[count] = 0;
    return argv;
}

/* A UTF-16 block of NAME=value strings, ending in an empty one, to an environment array. */
static char **split_environment(const uint16_t *environment)
{
    size_t count = 0;
    for (const uint16_t *p = environment; *p; count++)
        while (*p++)
            ;
    char **envp = malloc((count + 1) * sizeof *envp);
    size_t i = 0;
    for (const uint16_t *p = environment; envp && *p; i++) {
        envp[i] = to_utf8(p, -1);
        while (*p++)
            ;
    }
    if (envp)
        envp[i] = 0;
    return envp;
}

int CreateProcessAsUserW(stub_handle *token, const uint16_t *applicationName, const uint16_t *commandLine,
    void *processAttributes, void *threadAttributes, int inheritHandles, uint32_t creationFlags,
    const void *environment, const uint16_t *currentDirectory, void *startupInfo,
    PROCESS_INFORMATION *processInformation)
{
    (void)processAttributes; (void)threadAttributes; (void)inheritHandles; (void)startupInfo;
    if (!token || token->kind != HANDLE_TOKEN || !processInformation || (!applicationName && !commandLine)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    struct passwd *user = getpwuid((uid_t)token->id);
    if (!user) {
        errno = ERROR_NO_SUCH_USER;
        return 0;
    }
    char *line = to_utf8(commandLine, -1);
    char **argv = split_command_line(line ? line : "");
    char *program = applicationName ? to_utf8(applicationName, -1) : (argv && argv[0] ? strdup(argv[0]) : 0);
    char *folder = currentDirectory ? to_utf8(currentDirectory, -1) : strdup(user->pw_dir);
    char **envp = environment && (creationFlags & CREATE_UNICODE_ENVIRONMENT) ? split_environment(environment) : environ;
    char *home = strdup(user->pw_dir), *name = strdup(user->pw_name);
    gid_t gid = user->pw_gid;

    /* The child reports a failed start through a pipe that closes on a successful exec. */
    int report[2];
    if (!program || !argv || !envp || pipe2(report, O_CLOEXEC) != 0) {
        errno = ENOMEM;
        return 0;
    }
    pid_t pid = fork();
    if (pid == 0) {
        close(report[0]);
        int error = 0;
        if (geteuid() != (uid_t)token->id &&
            (initgroups(name, gid) != 0 || setgid(gid) != 0 || setuid((uid_t)token->id) != 0))
            error = errno;
        if (!error && chdir(folder) != 0 && chdir(home) != 0)
            error = errno;
        if (!error) {
            execve(program, argv, envp);
            error = errno;
        }
        ssize_t written = write(report[1], &error, sizeof error);
        (void)written;
        _exit(127);
    }
    close(report[1]);
    int childError = 0;
    ssize_t got = pid > 0 ? read(report[0], &childError, sizeof childError) : -1;
    close(report[0]);
    int forkError = pid < 0 ? errno : 0;

    for (char **a = argv; *a; a++)
        free(*a);
    free(argv);
    if (envp != environ) {
        for (char **e = envp; *e; e++)
            free(*e);
        free(envp);
    }
    free(line); free(program); free(folder); free(home); free(name);

    if (pid < 0) {
        errno = forkError;
        return 0;
    }
    if (got == (ssize_t)sizeof childError) {
        waitpid(pid, 0, 0);
        errno = childError;
        return 0;
    }
    processInformation->hProcess = stub_handle_new(HANDLE_PROCESS, (uint32_t)pid, 0);
    processInformation->hThread = 0;
    processInformation->dwProcessId = (uint32_t)pid;
    processInformation->dwThreadId = (uint32_t)pid;
    return 1;
}
