/* Stand-in for Windows' iphlpapi.dll (not the real library): GetExtendedTcpTable with
   TCP_TABLE_OWNER_PID_ALL, built from /proc/net/tcp and /proc/net/tcp6 in the Windows row layout
   (MIB_TCPROW_OWNER_PID, MIB_TCP6ROW_OWNER_PID), the owning pid found through /proc/<pid>/fd. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { AfInet = 2, AfInet6 = 23, TableOwnerPidAll = 5 };

/* Linux tcp_states order (1 = ESTABLISHED ... 11 = CLOSING) to MIB_TCP_STATE values. */
static const uint32_t States[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static int owner(unsigned long inode) {
  char wanted[64], path[600], link[64];
  snprintf(wanted, sizeof wanted, "socket:[%lu]", inode);
  DIR *processes = opendir("/proc");
  struct dirent *process;
  int pid = 0;
  while (!pid && processes && (process = readdir(processes))) {
    if (process->d_name[0] < '1' || process->d_name[0] > '9') continue;
    snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
    DIR *fds = opendir(path);
    struct dirent *fd;
    while (!pid && fds && (fd = readdir(fds))) {
      snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, fd->d_name);
      ssize_t n = readlink(path, link, sizeof link - 1);
      if (n > 0) { link[n] = 0; if (!strcmp(link, wanted)) pid = atoi(process->d_name); }
    }
    if (fds) closedir(fds);
  }
  if (processes) closedir(processes);
  return pid;
}

static void address(uint8_t *row, const char *hex) {
  /* /proc prints each 32-bit word of the address as it lies in memory, read as a number. */
  for (size_t word = 0; word < strlen(hex) / 8; word++) {
    char part[9] = { 0 };
    memcpy(part, hex + word * 8, 8);
    uint32_t value = (uint32_t)strtoul(part, NULL, 16);
    memcpy(row + word * 4, &value, 4);
  }
}

static void port(uint8_t *row, unsigned value) { row[0] = (uint8_t)(value >> 8); row[1] = (uint8_t)value; }

uint32_t GetExtendedTcpTable(void *table, int *size, int sorted, uint32_t family, int tableClass, uint32_t reserved) {
  if (!size || tableClass != TableOwnerPidAll || (family != AfInet && family != AfInet6)) return 87;
  int v4 = family == AfInet, stride = v4 ? 24 : 56;
  FILE *file = fopen(v4 ? "/proc/net/tcp" : "/proc/net/tcp6", "r");
  if (!file) return 1168; /* ERROR_NOT_FOUND */
  char line[512], local[40], remote[40];
  unsigned localPort, remotePort, state;
  unsigned long inode;
  int capacity = 64, count = 0;
  uint8_t *rows = calloc(capacity, stride);
  fgets(line, sizeof line, file);
  while (rows && fgets(line, sizeof line, file)) {
    if (sscanf(line, " %*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*x:%*x %*x:%*x %*x %*d %*d %lu",
               local, &localPort, remote, &remotePort, &state, &inode) != 6 || state > 11) continue;
    if (count == capacity) { capacity *= 2; rows = realloc(rows, (size_t)capacity * stride); if (!rows) break; }
    uint8_t *row = rows + (size_t)count++ * stride;
    memset(row, 0, stride);
    uint32_t windowsState = States[state], pid = (uint32_t)owner(inode);
    if (v4) {
      memcpy(row, &windowsState, 4); address(row + 4, local); port(row + 8, localPort);
      address(row + 12, remote); port(row + 16, remotePort); memcpy(row + 20, &pid, 4);
    } else {
      address(row, local); port(row + 20, localPort); address(row + 24, remote); port(row + 44, remotePort);
      memcpy(row + 48, &windowsState, 4); memcpy(row + 52, &pid, 4);
    }
  }
  fclose(file);
  if (!rows) return 8; /* ERROR_NOT_ENOUGH_MEMORY */
  int needed = 4 + count * stride;
  uint32_t result = 0;
  if (!table || *size < needed) result = 122; /* ERROR_INSUFFICIENT_BUFFER */
  else { memcpy(table, &count, 4); memcpy((uint8_t *)table + 4, rows, (size_t)count * stride); }
  *size = needed;
  free(rows);
  return result;
}
