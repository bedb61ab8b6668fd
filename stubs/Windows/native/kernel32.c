/* Stand-in for the kernel32.dll functions that the program imports, built as a shared library
 * under that DLL's name. GetConsoleWindow: a process has a console window when one of its
 * standard streams is a terminal; the handle is the terminal's descriptor plus one. */
#include <unistd.h>
#include <stdint.h>

void *GetConsoleWindow(void)
{
    for (intptr_t fd = 0; fd <= 2; fd++)
        if (isatty((int)fd))
            return (void *)(fd + 1);
    return 0;
}
