/* Stand-in for Windows' user32.dll, for running StorageHealthMonitor under Mono on Linux: only the
 * entry points src/Native.cs declares. Mono's Windows Forms has no Windows messages to take part
 * in, so these answer as plainly as lets the caller go on. Built by the Makefile beside this file. */
#include <errno.h>
#include <stdint.h>

/* The same name gives the same message number in every process, in the range Windows uses for
 * registered messages (0xC000 to 0xFFFF). */
int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    while (*name) hash = (hash ^ *name++) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

/* Nothing is delivered: no window here receives Windows messages. */
int PostMessage(void *window, int message, intptr_t w, intptr_t l) { errno = 50; return 0; }

/* No filter exists, so every message is already allowed. */
int ChangeWindowMessageFilterEx(void *window, int message, int action, void *status) { return 1; }

/* Mono keeps no enabled state here for its windows. */
int IsWindowEnabled(void *window) { return 1; }

/* Icons are Mono's own objects, freed by Mono. */
int DestroyIcon(void *icon) { return 1; }
