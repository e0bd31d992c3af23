/* Stand-in for Windows' user32.dll, which this machine lacks. Mono finds it as libuser32.so
   beside Launcher.exe; it holds the three functions that the launcher imports, and no more. */
#include <stdint.h>

/* Nothing holds the mouse here: there is nothing to release. */
int ReleaseCapture(void) { return 1; }

/* No window manager takes the message (the title-bar drag): nothing happens. */
intptr_t SendMessage(void *window, int message, intptr_t w, intptr_t l) { return 0; }

/* No keyboard layout is known: 0, "no mapping", for every code. */
unsigned MapVirtualKey(unsigned code, unsigned type) { return 0; }
