/*
 * Replacement for the one kernel32 call that Form1 imports, GetTickCount, which Linux lacks.
 * Built as libkernel32.so beside App.exe, where Mono looks for the "kernel32" library.
 * Returns the milliseconds since the machine started, as an unsigned 32-bit count that wraps.
 */
#include <stdint.h>
#include <time.h>

uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}
