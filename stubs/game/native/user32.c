/* Stands in for Windows' user32.dll: the keyboard and foreground-window calls the mod imports,
 * forwarded to the C# game stand-in's key script. */
#include "stub.h"

#define USER32(X, V) \
    X(int16_t, GetAsyncKeyState, (int32_t vKey), (vKey)) \
    X(intptr_t, GetForegroundWindow, (void), ()) \
    X(uint32_t, GetWindowThreadProcessId, (intptr_t hWnd, uint32_t *processId), (hWnd, processId))

STUB_LIBRARY(USER32)
