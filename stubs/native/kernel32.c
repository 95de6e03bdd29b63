/*
 * Stand-in for the kernel32 entry points the client calls. A handle here is a file descriptor,
 * such as the read-wait event of the wintun stand-in.
 */
#include <poll.h>
#include <stdint.h>

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct pollfd p = { .fd = (int)(intptr_t)handle, .events = POLLIN };
    int ready = poll(&p, 1, (int)milliseconds);
    return ready > 0 ? 0 /* WAIT_OBJECT_0 */ : ready == 0 ? 0x102 /* WAIT_TIMEOUT */ : 0xFFFFFFFF;
}
