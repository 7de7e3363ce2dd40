/* Stand-in for kernel32.dll's GlobalMemoryStatusEx under Mono on Linux, read from /proc/meminfo.
   Physical memory is MemTotal and MemAvailable; the "page file" pair is the commit limit and the
   commit still available (CommitLimit less Committed_AS), as Windows reports them. Fields that
   Frame Truth does not read stay 0. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct
{
    uint32_t length;
    uint32_t memory_load;
    uint64_t total_physical;
    uint64_t available_physical;
    uint64_t total_page_file;
    uint64_t available_page_file;
    uint64_t total_virtual;
    uint64_t available_virtual;
    uint64_t available_extended_virtual;
} memory_status;

int GlobalMemoryStatusEx(memory_status *status)
{
    char line[256];
    unsigned long long kb, total = 0, available = 0, limit = 0, committed = 0;
    FILE *meminfo = fopen("/proc/meminfo", "r");
    if (meminfo == NULL || status == NULL || status->length != sizeof(memory_status))
    {
        if (meminfo != NULL) fclose(meminfo);
        return 0;
    }
    while (fgets(line, sizeof line, meminfo) != NULL)
    {
        char name[64];
        if (sscanf(line, "%63[^:]: %llu", name, &kb) != 2) continue;
        if (strcmp(name, "MemTotal") == 0) total = kb * 1024;
        else if (strcmp(name, "MemAvailable") == 0) available = kb * 1024;
        else if (strcmp(name, "CommitLimit") == 0) limit = kb * 1024;
        else if (strcmp(name, "Committed_AS") == 0) committed = kb * 1024;
    }
    fclose(meminfo);
    memset((char *)status + 4, 0, sizeof(memory_status) - 4);
    status->total_physical = total;
    status->available_physical = available;
    status->memory_load = total > 0 ? (uint32_t)((total - available) * 100 / total) : 0;
    status->total_page_file = limit;
    status->available_page_file = limit > committed ? limit - committed : 0;
    return 1;
}
