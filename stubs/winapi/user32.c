/*
 * Stand-in for Windows' user32.dll on Linux (libuser32.so), with only the entry points that
 * QuickTestForm and KeyboardInput import. There is no Windows message loop, keyboard layout or
 * raw input here: dragging is a no-op, key names are unknown and raw input registration fails.
 * Mono probes NAME then NAMEA for the imports without a CharSet, NAMEW first for CharSet.Unicode.
 */
#include <stdint.h>
#include <stddef.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam) { return 0; }

intptr_t LoadKeyboardLayoutW(const uint16_t *id, uint32_t flags) { return 0; }

intptr_t ActivateKeyboardLayout(intptr_t layout, uint32_t flags) { return 0; }

int GetKeyNameTextW(int32_t lParam, uint16_t *text, int size) { return 0; }

int RegisterRawInputDevices(const void *devices, uint32_t count, uint32_t size) { return 0; }

uint32_t GetRawInputData(intptr_t rawInput, uint32_t command, void *data, uint32_t *size, uint32_t headerSize)
{
    if (size) *size = 0;
    return (uint32_t)-1;
}
