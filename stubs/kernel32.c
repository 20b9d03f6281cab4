/* Stand-in for Windows' kernel32 on Linux: only the four calls that cSQLiteDrvDatabase imports
   from "kernel32" (GetProcessHeap, HeapAlloc, HeapFree, lstrlen). .NET finds it as libkernel32.so
   beside SQLiteDrvUtils.dll; src/SQLiteDrvUtils.csproj builds it with gcc. */
#include <stdlib.h>
#include <string.h>

/* The process heap: its handle only has to be non-zero, the memory comes from malloc. */
static char processHeap;

void *GetProcessHeap(void)
{
    return &processHeap;
}

void *HeapAlloc(void *heap, unsigned int flags, unsigned int bytes)
{
    (void)heap;
    (void)flags;
    return malloc(bytes);
}

int HeapFree(void *heap, unsigned int flags, void *mem)
{
    (void)heap;
    (void)flags;
    free(mem);
    return 1;
}

/* The length in bytes up to the zero byte. */
int lstrlen(const char *str)
{
    return (int)strlen(str);
}
