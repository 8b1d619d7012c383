/* Stand-in for kernel32.dll's SetThreadExecutionState, built off Windows, where Mono has no such
   entry. It keeps the calling thread's state as Windows does; there is no power manager to tell. */
#include <stdint.h>

#define ES_CONTINUOUS 0x80000000u

static _Thread_local uint32_t state = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    /* Without ES_CONTINUOUS the requirement is a one-off reset of the idle timers, not kept. */
    if (flags & ES_CONTINUOUS) state = flags;
    return previous;
}
