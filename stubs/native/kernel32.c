/* Stand-in for Windows' kernel32: the two calls VoskNative makes, loading libraries by path with dlopen. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>

static void narrow(const uint16_t *w, char *out, int size)
{
    int n = 0;
    for (; w && *w && n < size - 1; w++) out[n++] = *w == '\\' ? '/' : (char)*w;
    out[n] = 0;
}

int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }

void *LoadLibraryW(const uint16_t *path)
{
    char p[4096];
    narrow(path, p, sizeof p);
    void *h = dlopen(p, RTLD_NOW | RTLD_GLOBAL);
    if (!h) errno = 126; /* ERROR_MOD_NOT_FOUND */
    return h;
}
