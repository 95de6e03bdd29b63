/*
 * Stand-in for the user32 entry point the client calls: RegisterClipboardFormat gives each UTF-16
 * format name one id for the life of the process, the first 0xC000.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

static WCHAR *names[256];
static unsigned count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t length(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

uint32_t RegisterClipboardFormat(const WCHAR *name)
{
    size_t n = length(name);
    uint32_t id = 0;
    pthread_mutex_lock(&lock);
    for (unsigned i = 0; i < count && !id; i++)
        if (length(names[i]) == n && memcmp(names[i], name, n * sizeof(WCHAR)) == 0) id = 0xC000 + i;
    if (!id && count < 256) {
        names[count] = malloc((n + 1) * sizeof(WCHAR));
        memcpy(names[count], name, (n + 1) * sizeof(WCHAR));
        id = 0xC000 + count++;
    }
    pthread_mutex_unlock(&lock);
    return id;
}
