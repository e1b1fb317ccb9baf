/* Stand-in for kernel32.dll under Mono, which has no kernel32: only GetTickCount, the one
   function the library imports (MediaReqData), as milliseconds since boot from CLOCK_MONOTONIC,
   wrapping as a uint. DllStrgClientMan.dll.config maps kernel32.dll to this libkernel32.so. */
#include <stdint.h>
#include <time.h>

uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}
