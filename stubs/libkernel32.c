/*
 * Stand-in for Windows' kernel32 LoadLibrary, so that ComDocumentAIHelper.LoadNativeLibrary runs on
 * Linux: .NET passes the path as a wide (UTF-16) string, which is turned into UTF-8 and opened
 * with dlopen. It returns the library's handle, or NULL where it can't be loaded.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibrary(const uint16_t *name)
{
    size_t n = 0;
    while (name[n]) n++;
    char *path = malloc(n * 3 + 1), *p = path;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    void *handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    return handle;
}
