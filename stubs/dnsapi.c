/* Stand-in for Windows' dnsapi.dll (not the real library): DnsFlushResolverCache. Where
   systemd-resolved keeps a cache it is flushed through resolvectl; without one, glibc keeps no
   resolver cache, so there is nothing to flush. */
#include <stdlib.h>
#include <unistd.h>

int DnsFlushResolverCache(void) {
  if (access("/run/systemd/resolve/stub-resolv.conf", F_OK) != 0) return 1;
  return system("resolvectl flush-caches >/dev/null 2>&1") == 0;
}
