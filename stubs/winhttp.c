/* Stand-in for Windows' winhttp.dll (not the real library): the default proxy configuration
   (access type, proxy, bypass) read and set by WinHttpGetDefaultProxyConfiguration and
   WinHttpSetDefaultProxyConfiguration, kept in $HOME/.winstub/winhttp. */
#include <errno.h>
#include "store.h"

typedef struct { uint32_t accessType; wchar *proxy; wchar *bypass; } ProxyInfo;

int WinHttpGetDefaultProxyConfiguration(ProxyInfo *info) {
  if (!info) { errno = 87; return 0; }
  uint32_t access = 1; /* WINHTTP_ACCESS_TYPE_NO_PROXY until something is set */
  wchar *text[2];
  store_load("winhttp", &access, text, 2);
  info->accessType = access;
  info->proxy = text[0];
  info->bypass = text[1];
  return 1;
}

int WinHttpSetDefaultProxyConfiguration(const ProxyInfo *info) {
  if (!info || (info->accessType == 3 && !info->proxy)) { errno = 87; return 0; }
  wchar *text[2] = { info->proxy, info->bypass };
  if (store_save("winhttp", info->accessType, text, 2)) return 1;
  errno = 5;
  return 0;
}
