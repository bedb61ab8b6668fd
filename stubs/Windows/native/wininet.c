/* Stand-in for the wininet.dll function that the program imports, built as a shared library under
 * that DLL's name. InternetSetOption tells running programs that the proxy settings changed
 * (INTERNET_OPTION_SETTINGS_CHANGED, INTERNET_OPTION_REFRESH); this host has no WinINet session
 * to refresh, so those succeed without effect, and other options fail with
 * ERROR_INTERNET_INVALID_OPTION. */
#include <errno.h>
#include <stdint.h>

#define INTERNET_OPTION_REFRESH 37
#define INTERNET_OPTION_SETTINGS_CHANGED 39
#define ERROR_INTERNET_INVALID_OPTION 12009

int InternetSetOption(void *internet, int32_t option, void *buffer, int32_t bufferLength)
{
    (void)internet; (void)buffer; (void)bufferLength;
    if (option == INTERNET_OPTION_REFRESH || option == INTERNET_OPTION_SETTINGS_CHANGED)
        return 1;
    errno = ERROR_INTERNET_INVALID_OPTION;
    return 0;
}
