/* Stand-in for the host system's user32.dll, which Mono lacks: only DestroyWindow, which the bridge
   calls before the tool control's own Dispose destroys its window under Mono. */
#include <stdbool.h>

bool DestroyWindow(void *hWnd)
{
    return hWnd != 0;
}
