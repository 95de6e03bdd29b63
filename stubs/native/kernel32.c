/*
 * Stand-in for the kernel32 entry points the client calls. WaitForSingleObject takes a file
 * descriptor as its handle, such as the read-wait event of the wintun stand-in. A global memory
 * handle is the block itself, so locking it gives its address.
 */
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct pollfd p = { .fd = (int)(intptr_t)handle, .events = POLLIN };
    int ready = poll(&p, 1, (int)milliseconds);
    return ready > 0 ? 0 /* WAIT_OBJECT_0 */ : ready == 0 ? 0x102 /* WAIT_TIMEOUT */ : 0xFFFFFFFF;
}

void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    return flags & 0x0040 /* GMEM_ZEROINIT */ ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}

void *GlobalLock(void *memory) { return memory; }

int32_t GlobalUnlock(void *memory) { return 0; /* no lock left */ }
