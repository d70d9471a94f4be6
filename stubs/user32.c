/* Stand-in for the Windows screen device context (user32.dll): there is none, so GetDC answers
 * NULL and DesktopCapture scales its GDI+ copy of the screen instead. */
#include <stddef.h>

void *GetDC(void *window) {
    (void)window;
    return NULL;
}
