/* Stand-in for the Windows kernel32.dll on Linux: serves GetSystemTimes
   (from /proc/stat) and GlobalMemoryStatusEx (from /proc/meminfo). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t LowPart, HighPart; } FILETIME;

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static void set_ft(FILETIME *ft, uint64_t ticks, long hz)
{
    uint64_t v = ticks * (10000000ULL / (uint64_t)hz); /* ticks -> 100 ns */
    ft->LowPart = (uint32_t)v;
    ft->HighPart = (uint32_t)(v >> 32);
}

int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, n = 0, s = 0, id = 0, io = 0, irq = 0, sirq = 0, st = 0;
    long hz = sysconf(_SC_CLK_TCK);
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                     &u, &n, &s, &id, &io, &irq, &sirq, &st);
    fclose(f);
    if (got < 4 || hz <= 0) return 0;
    uint64_t idle_t = id + io;
    if (idle) set_ft(idle, idle_t, hz);
    if (kernel) set_ft(kernel, s + irq + sirq + st + idle_t, hz); /* Windows: kernel includes idle */
    if (user) set_ft(user, u + n, hz);
    return 1;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256], key[64];
    unsigned long long v, total = 0, avail = 0, swt = 0, swf = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!m || !f) { if (f) fclose(f); return 0; }
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%63[^:]: %llu", key, &v) != 2) continue;
        if (!strcmp(key, "MemTotal")) total = v;
        else if (!strcmp(key, "MemAvailable")) avail = v;
        else if (!strcmp(key, "SwapTotal")) swt = v;
        else if (!strcmp(key, "SwapFree")) swf = v;
    }
    fclose(f);
    if (!total) return 0;
    uint32_t len = m->dwLength;
    memset(m, 0, sizeof *m);
    m->dwLength = len;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->ullTotalPhys = total * 1024;
    m->ullAvailPhys = avail * 1024;
    /* Windows page file figures are the commit limit: RAM plus swap */
    m->ullTotalPageFile = (total + swt) * 1024;
    m->ullAvailPageFile = (avail + swf) * 1024;
    return 1;
}
