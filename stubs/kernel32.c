/* Stand-in for kernel32.dll's LoadLibrary and FreeLibrary, which Mono does not have: a library
   "loads" when its file can be opened, '\' read as '/'. Built with gcc; STOPEPPlugin.dll.config maps
   kernel32.dll to it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    char *unixPath = strdup(path);
    for (char *c = unixPath; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    FILE *library = fopen(unixPath, "rb");
    free(unixPath);
    return library;
}

void *FreeLibrary(void *library)
{
    return (void *)(long)(library != NULL && fclose(library) == 0);
}
