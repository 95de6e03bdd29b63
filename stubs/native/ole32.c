/*
 * Stand-in for the ole32 entry point the client calls: OleSetClipboard holds the data object it is
 * given (AddRef), releases the one it held before, and succeeds.
 */
#include <stdint.h>

typedef struct unknown unknown;
typedef struct {
    int32_t (*QueryInterface)(unknown *self, const void *iid, void **object);
    uint32_t (*AddRef)(unknown *self);
    uint32_t (*Release)(unknown *self);
} unknown_vtable;
struct unknown { const unknown_vtable *vtable; };

static unknown *clipboard;

int32_t OleSetClipboard(unknown *data_object)
{
    if (data_object) data_object->vtable->AddRef(data_object);
    if (clipboard) clipboard->vtable->Release(clipboard);
    clipboard = data_object;
    return 0; /* S_OK */
}
