/* Stand-in for the mpr.dll functions that the program imports, built as a shared library under
 * that DLL's name. WNetAddConnection2W registers a connection to a UNC share "\\host\share":
 * a malformed name gives ERROR_BAD_NET_NAME, a host that does not resolve ERROR_BAD_NETPATH,
 * a share this process already connected ERROR_ALREADY_ASSIGNED, else NO_ERROR. No SMB session
 * is opened: this host has no Windows network redirector. Strings arrive as UTF-16. */
#include <netdb.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define MAX_CONNECTIONS 32

typedef struct {
    int32_t dwScope, dwType, dwDisplayType, dwUsage;
    uint16_t *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

static char connections[MAX_CONNECTIONS][512];
static int connectionCount;

int WNetAddConnection2W(NETRESOURCEW *resource, const uint16_t *password, const uint16_t *username, int flags)
{
    (void)password; (void)username; (void)flags;
    char remote[512];
    size_t n = 0;
    const uint16_t *p = resource ? resource->lpRemoteName : 0;
    if (!p)
        return ERROR_BAD_NET_NAME;
    for (; *p && n < sizeof remote - 1; p++) {
        if (*p > 0x7f)
            return ERROR_BAD_NET_NAME;
        remote[n++] = (char)*p;
    }
    remote[n] = 0;

    if (strncmp(remote, "\\\\", 2) != 0)
        return ERROR_BAD_NET_NAME;
    char *host = remote + 2;
    char *share = strchr(host, '\\');
    if (!share || share == host || share[1] == 0)
        return ERROR_BAD_NET_NAME;

    for (int i = 0; i < connectionCount; i++)
        if (strcasecmp(connections[i], remote) == 0)
            return ERROR_ALREADY_ASSIGNED;

    char hostName[256];
    size_t hostLength = (size_t)(share - host);
    if (hostLength >= sizeof hostName)
        return ERROR_BAD_NET_NAME;
    memcpy(hostName, host, hostLength);
    hostName[hostLength] = 0;
    struct addrinfo *info = 0;
    if (getaddrinfo(hostName, 0, 0, &info) != 0)
        return ERROR_BAD_NETPATH;
    freeaddrinfo(info);

    if (connectionCount < MAX_CONNECTIONS)
        strcpy(connections[connectionCount++], remote);
    return NO_ERROR;
}
