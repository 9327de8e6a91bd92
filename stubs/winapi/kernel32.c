/*
 * Stand-in for Windows' kernel32.dll on Linux (libkernel32.so), with only the entry points
 * that HardwareProbe imports. Memory comes from sysinfo(2) and the SMBIOS table from
 * /sys/firmware/dmi/tables; there is no raw disk access, so disk handles never open.
 * Mono reaches it through the kernel32.dll dllmap in LORVIMEX-QuickTest.exe.config.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/sysinfo.h>

typedef struct {
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    if (sysinfo(&info) != 0) return 0;
    uint64_t unit = info.mem_unit;
    status->TotalPhys = info.totalram * unit;
    status->AvailPhys = (info.freeram + info.bufferram) * unit;
    status->TotalPageFile = (info.totalram + info.totalswap) * unit;
    status->AvailPageFile = (info.freeram + info.bufferram + info.freeswap) * unit;
    status->TotalVirtual = 1ULL << 47;
    status->AvailVirtual = status->TotalVirtual;
    status->AvailExtendedVirtual = 0;
    status->MemoryLoad = status->TotalPhys ? (uint32_t)(100 - status->AvailPhys * 100 / status->TotalPhys) : 0;
    return 1;
}

static size_t read_file(const char *path, unsigned char *buffer, size_t size)
{
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    size_t total = 0, count;
    while (total < size && (count = fread(buffer + total, 1, size - total, file)) > 0) total += count;
    fclose(file);
    return total;
}

/* Only 'RSMB' is answered: the 8-byte RawSMBIOSData header (Used20CallingMethod, major, minor,
 * DmiRevision, table length) followed by the DMI table; 0 when the machine exposes none. */
uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, unsigned char *buffer, uint32_t size)
{
    static unsigned char table[1 << 20];
    unsigned char entry[32] = {0};
    (void)id;
    if (provider != 0x52534D42) return 0;
    size_t length = read_file("/sys/firmware/dmi/tables/DMI", table, sizeof table);
    size_t entryLength = read_file("/sys/firmware/dmi/tables/smbios_entry_point", entry, sizeof entry);
    if (length == 0 || entryLength < 10) return 0;
    uint32_t needed = (uint32_t)length + 8;
    if (!buffer || size < needed) return needed;
    int v3 = memcmp(entry, "_SM3_", 5) == 0;
    buffer[0] = 0;
    buffer[1] = v3 ? entry[7] : entry[6];
    buffer[2] = v3 ? entry[8] : entry[7];
    buffer[3] = v3 ? entry[9] : entry[0x1E];
    uint32_t tableLength = (uint32_t)length;
    memcpy(buffer + 4, &tableLength, 4);
    memcpy(buffer + 8, table, length);
    return needed;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, intptr_t template_file)
{
    return -1; /* INVALID_HANDLE_VALUE */
}

int DeviceIoControl(intptr_t device, uint32_t code, void *input, int inputSize, void *output,
                    int outputSize, int *bytesReturned, void *overlapped)
{
    if (bytesReturned) *bytesReturned = 0;
    return 0;
}
