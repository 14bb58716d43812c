/* Stand-in for Windows' user32.dll under Mono, which has none: the two imports that src/Native.cs
 * declares, so the title drag no longer throws. Windows' own window drag loop is not rebuilt, so
 * under Mono the window stays where it is. stubs/start builds it as libuser32.so next to the exe. */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t hWnd, int msg, int wParam, int lParam)
{
    return 0;
}
