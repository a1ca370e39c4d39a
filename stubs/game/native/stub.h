/* Stand-in plumbing shared by the native libraries that replace the game's GameAssembly.dll and
 * the Windows user32.dll / winmm.dll on Linux: every export forwards to a function pointer that
 * the C# game stand-in (stubs/game) registers by name at start, so all state lives in C#. An
 * export whose pointer was never registered returns 0. */
#ifndef RF4_STUB_H
#define RF4_STUB_H
#include <stdint.h>
#include <stddef.h>
#include <string.h>

#define STUB_EXPORT __attribute__((visibility("default")))

/* X(ret, name, params, args) for exports with a result, V(name, params, args) for void ones. */
#define STUB_FN(ret, name, params, args) \
    static ret (*p_##name) params; \
    STUB_EXPORT ret name params { return p_##name ? p_##name args : (ret)0; }
#define STUB_VOID(name, params, args) \
    static void (*p_##name) params; \
    STUB_EXPORT void name params { if (p_##name) p_##name args; }
#define STUB_SLOT(ret, name, params, args) { #name, (void **)&p_##name },
#define STUB_VSLOT(name, params, args) { #name, (void **)&p_##name },

/* Defines the exports listed by FNS(X, V) and stub_register(name, fn), which the C# side calls
 * once per export; it returns 0 for a name this library does not export. */
#define STUB_LIBRARY(FNS) \
    FNS(STUB_FN, STUB_VOID) \
    static const struct { const char *name; void **slot; } stub_slots[] = { FNS(STUB_SLOT, STUB_VSLOT) }; \
    STUB_EXPORT int stub_register(const char *name, void *fn) \
    { \
        for (size_t i = 0; i < sizeof(stub_slots) / sizeof(stub_slots[0]); i++) \
            if (strcmp(stub_slots[i].name, name) == 0) { *stub_slots[i].slot = fn; return 1; } \
        return 0; \
    }

#endif
