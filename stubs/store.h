/* Stand-in helper shared by the wininet and winhttp stand-ins (not a Windows library): keeps a
   flags word and a few UTF-16 strings in a small file under $HOME/.winstub, so that separate runs
   see each other's writes. Strings handed out are malloc'ed and released by kernel32's GlobalFree. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar;

static inline size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }

static inline wchar *wdup(const wchar *s) {
  if (!s) return NULL;
  size_t bytes = (wlen(s) + 1) * sizeof(wchar);
  wchar *copy = malloc(bytes);
  if (copy) memcpy(copy, s, bytes);
  return copy;
}

static void store_path(char *path, size_t size, const char *name) {
  const char *home = getenv("HOME");
  snprintf(path, size, "%s/.winstub", home ? home : "/tmp");
  mkdir(path, 0700);
  snprintf(path, size, "%s/.winstub/%s", home ? home : "/tmp", name);
}

/* Loads the flags and count strings; a missing file leaves the given defaults. */
static void store_load(const char *name, uint32_t *flags, wchar **text, int count) {
  char path[4096];
  store_path(path, sizeof path, name);
  for (int i = 0; i < count; i++) text[i] = NULL;
  FILE *file = fopen(path, "rb");
  if (!file) return;
  fread(flags, sizeof *flags, 1, file);
  for (int i = 0; i < count; i++) {
    uint32_t length;
    if (fread(&length, sizeof length, 1, file) != 1 || length == UINT32_MAX) continue;
    text[i] = calloc(length + 1, sizeof(wchar));
    if (text[i] && fread(text[i], sizeof(wchar), length, file) != length) { free(text[i]); text[i] = NULL; }
  }
  fclose(file);
}

/* Saves through a temporary file and a rename, so a reader never sees half a record. */
static int store_save(const char *name, uint32_t flags, wchar *const *text, int count) {
  char path[4096], temporary[4200];
  store_path(path, sizeof path, name);
  snprintf(temporary, sizeof temporary, "%s.%d", path, (int)getpid());
  FILE *file = fopen(temporary, "wb");
  if (!file) return 0;
  fwrite(&flags, sizeof flags, 1, file);
  for (int i = 0; i < count; i++) {
    uint32_t length = text[i] ? (uint32_t)wlen(text[i]) : UINT32_MAX;
    fwrite(&length, sizeof length, 1, file);
    if (text[i]) fwrite(text[i], sizeof(wchar), length, file);
  }
  if (fclose(file) != 0) return 0;
  return rename(temporary, path) == 0;
}
