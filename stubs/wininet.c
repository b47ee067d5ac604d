/* Stand-in for Windows' wininet.dll (not the real library): InternetQueryOptionW and
   InternetSetOptionW for the per-connection option list (75: ids 1/10 flags, 2 server, 3 bypass,
   4 auto-config) and the notifications 39 and 37. The settings live in $HOME/.winstub/wininet. */
#include <errno.h>
#include "store.h"

typedef struct { uint32_t id; union { uint32_t number; wchar *text; int64_t time; } value; } Option;
typedef struct { uint32_t size; void *connection; uint32_t count; uint32_t error; Option *items; } OptionList;

enum { FlagsOption = 1, ServerOption = 2, BypassOption = 3, AutoConfigOption = 4, CurrentFlagsOption = 10 };

int InternetQueryOptionW(void *handle, uint32_t option, OptionList *list, uint32_t *size) {
  if (option != 75 || !list || !list->items) { errno = 87; return 0; }
  uint32_t flags = 1; /* PROXY_TYPE_DIRECT until something is written */
  wchar *text[3];
  store_load("wininet", &flags, text, 3);
  for (uint32_t i = 0; i < list->count; i++) {
    Option *item = &list->items[i];
    if (item->id == FlagsOption || item->id == CurrentFlagsOption) item->value.number = flags;
    else if (item->id >= ServerOption && item->id <= AutoConfigOption) item->value.text = wdup(text[item->id - ServerOption]);
    else { list->error = i; errno = 87; return 0; }
  }
  for (int i = 0; i < 3; i++) free(text[i]);
  return 1;
}

int InternetSetOptionW(void *handle, uint32_t option, OptionList *list, uint32_t size) {
  if (option == 39 || option == 37) return 1; /* nothing caches the settings here */
  if (option != 75 || !list || !list->items) { errno = 87; return 0; }
  uint32_t flags = 1;
  wchar *text[3];
  store_load("wininet", &flags, text, 3);
  for (uint32_t i = 0; i < list->count; i++) {
    Option *item = &list->items[i];
    if (item->id == FlagsOption) flags = item->value.number;
    else if (item->id >= ServerOption && item->id <= AutoConfigOption) {
      free(text[item->id - ServerOption]);
      text[item->id - ServerOption] = wdup(item->value.text);
    } else { list->error = i; errno = 87; return 0; }
  }
  int saved = store_save("wininet", flags, text, 3);
  for (int i = 0; i < 3; i++) free(text[i]);
  if (!saved) errno = 5;
  return saved;
}
