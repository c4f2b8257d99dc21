/* Stand-in for Windows' kernel32.dll under Mono on Linux. It exports only GlobalMemoryStatusEx, the
   one kernel32 call of Telemetry, over the same struct as Telemetry's MemStatus, and fills the total
   and available physical memory and the load in percent from this machine's /proc/meminfo. Mono maps
   kernel32.dll into its own process, so this library is loaded through LD_PRELOAD. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    uint32_t Length, Load;
    uint64_t TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt;
} MemStatus;

int GlobalMemoryStatusEx(MemStatus *s) {
    char key[64];
    unsigned long long kb, total = 0, available = 0;
    FILE *f;
    /* As on Windows, the call fails unless Length holds the struct's size. */
    if (s->Length != sizeof(MemStatus) || !(f = fopen("/proc/meminfo", "r"))) return 0;
    while (fscanf(f, "%63s %llu%*[^\n]", key, &kb) == 2) {
        if (!strcmp(key, "MemTotal:")) total = kb;
        else if (!strcmp(key, "MemAvailable:")) available = kb;
    }
    fclose(f);
    if (total == 0) return 0;
    memset(&s->Load, 0, sizeof(MemStatus) - sizeof s->Length);
    s->TotalPhys = total * 1024;
    s->AvailPhys = available * 1024;
    s->Load = (uint32_t)((total - available) * 100 / total);
    return 1;
}
