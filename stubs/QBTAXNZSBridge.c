/* Stand-in for the bridge's own native half (QBTAXNZSBridge.dll), which this machine lacks: only
   the entry points that the code calls and libc does not cover. src/QBTAXNZSBridge.dll.config maps
   the bridge's imports here; the build compiles this file with gcc beside the assembly. */
#include <string.h>

/* std::_String_base::_Assign, in the order the bridge calls it: (dest, count, src). */
char *CopyMemory(char *dest, unsigned int count, const char *src)
{
    return memcpy(dest, src, count);
}

/* The module's unload handler, kept as the native half keeps it; the host raises the unload. */
static void (*unload_handler)(void *, void *);

void RegisterUnloadHandler(void (*handler)(void *, void *))
{
    unload_handler = handler;
}
