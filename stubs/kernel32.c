/* Stand-in for the few kernel32.dll calls these programs make (not the real library):
   GlobalFree for strings the other stand-ins allocate, and LoadLibraryExW/GetProcAddress on top
   of dlopen/dlsym. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

void *GlobalFree(void *pointer) { free(pointer); return NULL; }

void *LoadLibraryExW(const uint16_t *file, void *reserved, uint32_t flags) {
  char path[4096];
  size_t n = 0;
  /* UTF-16 to UTF-8, enough for the paths these programs build. */
  for (; *file && n + 4 < sizeof path; file++) {
    uint32_t c = *file;
    if (c >= 0xD800 && c < 0xDC00 && file[1] >= 0xDC00 && file[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++file - 0xDC00);
    if (c < 0x80) path[n++] = (char)c;
    else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    else { path[n++] = (char)(0xF0 | c >> 18); path[n++] = (char)(0x80 | (c >> 12 & 0x3F)); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
  }
  path[n] = 0;
  void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
  if (!module) errno = 126; /* ERROR_MOD_NOT_FOUND */
  return module;
}

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }
