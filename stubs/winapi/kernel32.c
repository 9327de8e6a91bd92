/*
 * Stand-in for Windows' kernel32.dll on Linux (libkernel32.so), with only the entry points
 * that HardwareProbe imports. Memory comes from sysinfo(2) and the SMBIOS table from
 * /sys/firmware/dmi/tables. The disks are the block devices of /sys/block that have a device
 * link (loop, zram and the like have none), in name order, as \\.\PhysicalDrive0, 1, ...; a disk
 * handle answers the storage descriptor and length queries from sysfs, with no raw disk access.
 * Mono reaches it through the kernel32.dll dllmap in LORVIMEX-QuickTest.exe.config.
 */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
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

/* A disk handle is the address of one of these zeroed blocks, one per disk: Mono's SafeFileHandle,
 * releasing it, reads a handle of its own there, finds it unused (type and count zero) and leaves
 * it alone. */
#define MAX_DISKS 64
static uint64_t disk_handles[MAX_DISKS][8];

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* The sysfs folder of disk number; 0 past the last disk. */
static int disk_path(int number, char *path, size_t size)
{
    struct dirent **entries;
    struct stat info;
    char link[PATH_MAX];
    int count = scandir("/sys/block", &entries, NULL, by_name), found = 0;
    for (int i = 0; i < count; i++) {
        snprintf(link, sizeof link, "/sys/block/%s/device", entries[i]->d_name);
        if (entries[i]->d_name[0] != '.' && lstat(link, &info) == 0 && number-- == 0) {
            snprintf(path, size, "/sys/block/%s", entries[i]->d_name);
            found = 1;
        }
        free(entries[i]);
    }
    if (count >= 0) free(entries);
    return found;
}

/* One line of a sysfs file of the disk, without its trailing blanks; "" when absent. */
static void disk_text(const char *disk, const char *name, char *text, size_t size)
{
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", disk, name);
    size_t length = read_file(path, (unsigned char *)text, size - 1);
    while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == ' ')) length--;
    text[length] = 0;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, intptr_t template_file)
{
    static const char prefix[] = "\\\\.\\PhysicalDrive";
    char text[64], path[PATH_MAX], *end;
    size_t i = 0;
    for (; name[i] && i < sizeof text - 1; i++) {
        if (name[i] >= 0x80) return -1; /* INVALID_HANDLE_VALUE */
        text[i] = (char)name[i];
    }
    text[i] = 0;
    const char *digits = text + sizeof prefix - 1;
    if (strncasecmp(text, prefix, sizeof prefix - 1) != 0 || *digits < '0' || *digits > '9') return -1;
    long number = strtol(digits, &end, 10);
    if (*end || number >= MAX_DISKS || !disk_path((int)number, path, sizeof path)) return -1;
    return (intptr_t)disk_handles[number];
}

/* IOCTL_STORAGE_QUERY_PROPERTY for the device descriptor: a STORAGE_DEVICE_DESCRIPTOR (Version,
 * Size, DeviceType, DeviceTypeModifier, RemovableMedia, CommandQueueing, the offsets of vendor,
 * product, revision and serial, BusType, RawPropertiesLength) with the vendor and product strings
 * after it. IOCTL_DISK_GET_LENGTH_INFO: the size in bytes. Other codes fail. */
int DeviceIoControl(intptr_t device, uint32_t code, void *input, int inputSize, void *output,
                    int outputSize, int *bytesReturned, void *overlapped)
{
    char disk[PATH_MAX], text[256];
    uintptr_t offset = (uintptr_t)device - (uintptr_t)disk_handles;
    if (bytesReturned) *bytesReturned = 0;
    if (offset >= sizeof disk_handles || offset % sizeof disk_handles[0] ||
        !disk_path((int)(offset / sizeof disk_handles[0]), disk, sizeof disk))
        return 0;
    if (code == 0x2D1400) {
        /* STORAGE_PROPERTY_QUERY: PropertyId 0 (StorageDeviceProperty), QueryType 0 (standard). */
        if (!input || inputSize < 8 || ((uint32_t *)input)[0] != 0 || ((uint32_t *)input)[1] != 0) return 0;
        unsigned char descriptor[40 + 2 * sizeof text] = {0};
        uint32_t size = 40, field;
        const char *names[] = {"device/vendor", "device/model"};
        for (int i = 0; i < 2; i++) {
            disk_text(disk, names[i], text, sizeof text);
            field = text[0] ? size : 0;
            memcpy(descriptor + 12 + 4 * i, &field, 4);
            if (text[0]) size += (uint32_t)strlen(text) + 1, strcpy((char *)descriptor + field, text);
        }
        disk_text(disk, "removable", text, sizeof text);
        descriptor[10] = text[0] == '1';
        char *target = realpath(disk, NULL);
        field = !target ? 0 : strstr(target, "/usb") ? 7 : strstr(target, "/ata") ? 11 :
                strstr(target, "/nvme") ? 17 : strstr(target, "/virtio") ? 14 : 0;
        free(target);
        memcpy(descriptor + 28, &field, 4);
        descriptor[0] = 40;
        memcpy(descriptor + 4, &size, 4);
        if (!output || outputSize < (int)size) return 0;
        memcpy(output, descriptor, size);
        if (bytesReturned) *bytesReturned = (int)size;
        return 1;
    }
    if (code == 0x7405C) {
        disk_text(disk, "size", text, sizeof text);
        if (!output || outputSize < 8 || !text[0]) return 0;
        int64_t length = strtoll(text, NULL, 10) * 512; /* sysfs counts 512-byte sectors */
        memcpy(output, &length, 8);
        if (bytesReturned) *bytesReturned = 8;
        return 1;
    }
    return 0;
}
