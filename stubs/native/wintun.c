/*
 * Stand-in for wintun.dll on Linux, exporting the calls the client's Wintun class declares. An
 * adapter is a TUN interface (no packet-info header) named after the adapter, cut to the 15
 * characters a Linux interface name holds. Open attaches only to an interface that exists; Create
 * makes it, and it goes when the adapter is closed. A session reads without blocking, and its
 * read-wait event is the TUN descriptor, which the kernel32 stand-in's WaitForSingleObject polls.
 */
#include <errno.h>
#include <fcntl.h>
#include <linux/if_tun.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef void (*logger_callback)(int level, uint64_t timestamp, const WCHAR *message);

enum { LOG_INFO, LOG_WARN, LOG_ERR };
enum { ERROR_NO_MORE_ITEMS = 259 };

typedef struct { int fd; char name[IFNAMSIZ]; } adapter;
typedef struct { int fd; } session;

static logger_callback logger;

static void interface_name(const WCHAR *wide, char *name)
{
    size_t i = 0;
    for (; wide[i] && i < IFNAMSIZ - 1; i++) name[i] = (char)wide[i];
    name[i] = 0;
}

static void log_message(int level, const char *format, const char *name)
{
    if (!logger) return;
    char text[128];
    WCHAR wide[128];
    size_t i = 0;
    snprintf(text, sizeof text, format, name);
    for (; text[i]; i++) wide[i] = (unsigned char)text[i];
    wide[i] = 0;
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    /* 100-ns intervals since 1601, as Wintun stamps its log lines */
    logger(level, ((uint64_t)now.tv_sec + 11644473600ULL) * 10000000ULL + now.tv_nsec / 100, wide);
}

static adapter *attach(const char *name)
{
    adapter *a = calloc(1, sizeof *a);
    struct ifreq ifr = { 0 };
    strcpy(a->name, name);
    a->fd = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    strcpy(ifr.ifr_name, name);
    if (a->fd < 0 || ioctl(a->fd, TUNSETIFF, &ifr) < 0) {
        int error = errno;
        if (a->fd >= 0) close(a->fd);
        free(a);
        errno = error;
        return NULL;
    }
    return a;
}

void WintunSetLogger(logger_callback callback) { logger = callback; }

void *WintunOpenAdapter(const WCHAR *wide_name)
{
    char name[IFNAMSIZ];
    interface_name(wide_name, name);
    if (if_nametoindex(name) == 0) {
        log_message(LOG_ERR, "Failed to find matching adapter name %s", name);
        errno = ENOENT;
        return NULL;
    }
    adapter *a = attach(name);
    if (a) log_message(LOG_INFO, "Opened adapter %s", name);
    return a;
}

void *WintunCreateAdapter(const WCHAR *wide_name, const WCHAR *tunnel_type, const void *requested_guid)
{
    char name[IFNAMSIZ];
    interface_name(wide_name, name);
    adapter *a = attach(name);
    int error = errno;
    log_message(a ? LOG_INFO : LOG_ERR, a ? "Created adapter %s" : "Failed to create adapter %s", name);
    errno = error;
    return a;
}

void WintunCloseAdapter(void *handle)
{
    adapter *a = handle;
    close(a->fd);
    free(a);
}

void *WintunStartSession(void *handle, uint32_t capacity)
{
    adapter *a = handle;
    if (fcntl(a->fd, F_SETFL, fcntl(a->fd, F_GETFL) | O_NONBLOCK) < 0) return NULL;
    session *s = malloc(sizeof *s);
    s->fd = a->fd;
    return s;
}

void WintunEndSession(void *handle) { free(handle); }

void *WintunGetReadWaitEvent(void *handle) { return (void *)(intptr_t)((session *)handle)->fd; }

uint8_t *WintunReceivePacket(void *handle, uint32_t *size)
{
    uint8_t *packet = malloc(65536);
    ssize_t n = read(((session *)handle)->fd, packet, 65536);
    if (n <= 0) {
        free(packet);
        errno = ERROR_NO_MORE_ITEMS;
        return NULL;
    }
    *size = (uint32_t)n;
    return packet;
}

void WintunReleaseReceivePacket(void *handle, const uint8_t *packet) { free((void *)packet); }

/* Each send buffer carries its size in the 8 bytes ahead of the packet. */
uint8_t *WintunAllocateSendPacket(void *handle, uint32_t size)
{
    uint8_t *block = malloc(8 + (size_t)size);
    if (!block) return NULL;
    memcpy(block, &size, sizeof size);
    return block + 8;
}

void WintunSendPacket(void *handle, const uint8_t *packet)
{
    uint8_t *block = (uint8_t *)packet - 8;
    uint32_t size;
    memcpy(&size, block, sizeof size);
    if (write(((session *)handle)->fd, packet, size) < 0) { /* dropped, as a full ring drops */ }
    free(block);
}
