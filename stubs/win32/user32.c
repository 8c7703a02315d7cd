/* Stand-in for the two user32.dll calls AlmerioWindow makes to start a native window drag. There
   is no Win32 window manager under X11: nothing moves, and both calls succeed. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t parameter, intptr_t data)
{ (void)window; (void)message; (void)parameter; (void)data; return 0; }
