/* Stands in for Windows' winmm.dll: the waveIn and waveOut calls of the mod's voice chat,
 * forwarded to the C# game stand-in's sound devices. */
#include "stub.h"

#define WINMM(X, V) \
    X(uint32_t, waveInGetNumDevs, (void), ()) \
    X(uint32_t, waveInGetDevCapsW, (uintptr_t id, void *caps, uint32_t size), (id, caps, size)) \
    X(uint32_t, waveInOpen, (intptr_t *handle, uint32_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags), (handle, device, format, callback, instance, flags)) \
    X(uint32_t, waveInPrepareHeader, (intptr_t h, void *hdr, uint32_t size), (h, hdr, size)) \
    X(uint32_t, waveInUnprepareHeader, (intptr_t h, void *hdr, uint32_t size), (h, hdr, size)) \
    X(uint32_t, waveInAddBuffer, (intptr_t h, void *hdr, uint32_t size), (h, hdr, size)) \
    X(uint32_t, waveInStart, (intptr_t h), (h)) \
    X(uint32_t, waveInStop, (intptr_t h), (h)) \
    X(uint32_t, waveInReset, (intptr_t h), (h)) \
    X(uint32_t, waveInClose, (intptr_t h), (h)) \
    X(uint32_t, waveOutGetNumDevs, (void), ()) \
    X(uint32_t, waveOutGetDevCapsW, (uintptr_t id, void *caps, uint32_t size), (id, caps, size)) \
    X(uint32_t, waveOutOpen, (intptr_t *handle, uint32_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags), (handle, device, format, callback, instance, flags)) \
    X(uint32_t, waveOutSetVolume, (intptr_t h, uint32_t volume), (h, volume)) \
    X(uint32_t, waveOutPrepareHeader, (intptr_t h, void *hdr, uint32_t size), (h, hdr, size)) \
    X(uint32_t, waveOutUnprepareHeader, (intptr_t h, void *hdr, uint32_t size), (h, hdr, size)) \
    X(uint32_t, waveOutWrite, (intptr_t h, void *hdr, uint32_t size), (h, hdr, size)) \
    X(uint32_t, waveOutReset, (intptr_t h), (h)) \
    X(uint32_t, waveOutClose, (intptr_t h), (h))

STUB_LIBRARY(WINMM)
