/*
 * Stand-in for the Windows device calls of USBHelper.DeviceDetector (kernel32, setupapi and
 * cfgmgr32), so the library runs on Mono. It is not Windows: the attached devices are a plain
 * text table, the file named by USBHELPER_DEVICES, read afresh on each call. One device a line,
 * '#' starts a comment, fields split by '|':
 *   root|letter|bus|vid|pid|vendor|product|revision|serial|{volume guid}
 * root is the drive root as Directory.GetLogicalDrives() gives it here, or '-' where the volume
 * has no drive here; letter is the drive letter of the Windows broadcast; bus is usb or another
 * word. Built by gcc into libwinapi.so; USBHelper.DeviceDetector.dll.config maps the DLLs to it.
 * Device nodes: line i is the USB device 2i+2 (usb lines only, siblings in table order) and its
 * one child, the disk, 2i+3.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/statvfs.h>

#define MAX_DEVICES 64
#define INVALID_HANDLE ((intptr_t)-1)
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A

enum { ROOT, LETTER, BUS, VID, PID, VENDOR, PRODUCT, REV, SERIAL, VOLUME_GUID, FIELDS };
typedef struct { char f[FIELDS][128]; } device;

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID VOLUME_CLASS = { 0x53f5630d, 0xb6bf, 0x11d0, { 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b } };
static const GUID USB_CLASS = { 0xa5dcbf10, 0x6530, 0x11d2, { 0x90, 0x1f, 0x00, 0xc0, 0x4f, 0xb9, 0x51, 0xed } };

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t PropertyId, QueryType; uint8_t AdditionalParameters[1]; } STORAGE_PROPERTY_QUERY;
typedef struct {
    uint32_t Version, Size;
    uint8_t DeviceType, DeviceTypeModifier, RemovableMedia, CommandQueueing;
    uint32_t VendorIdOffset, ProductIdOffset, ProductRevisionOffset, SerialNumberOffset, BusType, RawPropertiesLength;
    uint8_t RawDeviceProperties[1];
} STORAGE_DEVICE_DESCRIPTOR;

static device table[MAX_DEVICES];

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s)) s++;
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* Reads the table into `table`; gives the number of devices. Lines without all fields are skipped. */
static int load(void)
{
    const char *name = getenv("USBHELPER_DEVICES");
    FILE *fp = name ? fopen(name, "r") : NULL;
    char line[1024];
    int n = 0;
    if (!fp) return 0;
    while (n < MAX_DEVICES && fgets(line, sizeof line, fp)) {
        char *p = line;
        int i = 0;
        line[strcspn(line, "#\r\n")] = 0;
        for (; i < FIELDS && p; i++) {
            char *bar = strchr(p, '|');
            if (bar) *bar++ = 0;
            snprintf(table[n].f[i], sizeof table[n].f[i], "%s", trim(p));
            p = bar;
        }
        if (i == FIELDS && !p) n++;
    }
    fclose(fp);
    return n;
}

static int is_usb(int line) { return strcasecmp(table[line].f[BUS], "usb") == 0; }

/* Appends text upper-cased with spaces as '_', as device paths and ids spell names. */
static char *ident(char *out, const char *text)
{
    for (; *text; text++) *out++ = *text == ' ' ? '_' : (char)toupper((unsigned char)*text);
    *out = 0;
    return out;
}

/* The disk's id, e.g. USBSTOR\DISK&VEN_X&PROD_Y&REV_Z\SERIAL&0, with `sep` between its parts. */
static void disk_id(int line, char sep, char *out)
{
    device *d = &table[line];
    out = ident(out, is_usb(line) ? "USBSTOR" : d->f[BUS]);
    out = ident(out + sprintf(out, "%cDISK&VEN_", sep), d->f[VENDOR]);
    out = ident(out + sprintf(out, "&PROD_"), d->f[PRODUCT]);
    out = ident(out + sprintf(out, "&REV_"), d->f[REV]);
    out = ident(out + sprintf(out, "%c", sep), d->f[SERIAL]);
    strcpy(out, "&0");
}

static void volume_path(int line, char *out)
{
    out += sprintf(out, "\\\\?\\STORAGE#VOLUME#_??_");
    disk_id(line, '#', out);
    strcat(out, "#{53F5630D-B6BF-11D0-94F2-00A0C91EFB8B}");
}

static void usb_id(int line, char sep, char *out)
{
    out = ident(out + sprintf(out, "USB%cVID_", sep), table[line].f[VID]);
    out = ident(out + sprintf(out, "&PID_"), table[line].f[PID]);
    ident(out + sprintf(out, "%c", sep), table[line].f[SERIAL]);
}

/* Same name, ignoring case and one trailing '\' or '/' on each. */
static int same(const char *a, const char *b)
{
    size_t la = strlen(a), lb = strlen(b);
    if (la && (a[la - 1] == '\\' || a[la - 1] == '/')) la--;
    if (lb && (b[lb - 1] == '\\' || b[lb - 1] == '/')) lb--;
    return la == lb && strncasecmp(a, b, la) == 0;
}

/* The line has a drive here, and it is `name`. */
static int at_root(int line, const char *name)
{
    return strcmp(table[line].f[ROOT], "-") && same(name, table[line].f[ROOT]);
}

/* The line that a drive root, a letter root (E:\ or E/\) or a volume interface path names. */
static int find_volume(const char *mount, int n)
{
    char name[512];
    size_t len = strlen(mount);
    int i;
    if (!len || (mount[len - 1] != '\\' && mount[len - 1] != '/')) return -1;
    for (i = 0; i < n; i++) {
        device *d = &table[i];
        if (at_root(i, mount)) return i;
        sprintf(name, "%s:\\", d->f[LETTER]);
        if (same(mount, name)) return i;
        sprintf(name, "%s/\\", d->f[LETTER]);
        if (same(mount, name)) return i;
        volume_path(i, name);
        if (same(mount, name)) return i;
    }
    return -1;
}

/* kernel32 */

uint32_t GetDriveType(const char *root)
{
    int n = load(), i;
    for (i = 0; i < n; i++)
        if (is_usb(i) && at_root(i, root)) return 2; /* DRIVE_REMOVABLE */
    return 3; /* DRIVE_FIXED */
}

int GetVolumeNameForVolumeMountPoint(const char *mount, char *volume, int length)
{
    int line = find_volume(mount, load());
    if (line < 0 || length < (int)strlen(table[line].f[VOLUME_GUID]) + 13) return 0;
    sprintf(volume, "\\\\?\\Volume%s\\", table[line].f[VOLUME_GUID]);
    return 1;
}

int GetDiskFreeSpace(const char *root, uint32_t *sectorsPerCluster, uint32_t *bytesPerSector,
    uint32_t *freeClusters, uint32_t *totalClusters)
{
    int line = find_volume(root, load());
    struct statvfs fs;
    uint64_t cluster;
    if (line < 0 || !strcmp(table[line].f[ROOT], "-") || statvfs(table[line].f[ROOT], &fs)) return 0;
    *bytesPerSector = 512;
    *sectorsPerCluster = fs.f_frsize > 512 ? fs.f_frsize / 512 : 1;
    cluster = (uint64_t)*sectorsPerCluster * 512;
    *totalClusters = (uint32_t)(fs.f_blocks * fs.f_frsize / cluster);
    *freeClusters = (uint32_t)(fs.f_bfree * fs.f_frsize / cluster);
    return 1;
}

/* A handle is the line number plus one. */
intptr_t CreateFile(const char *path, uint32_t access, uint32_t share, void *security, uint32_t disposition,
    uint32_t flags, void *templateFile)
{
    char name[512];
    int n = load(), i;
    for (i = 0; i < n; i++) {
        volume_path(i, name);
        if (strcasecmp(path, name) == 0) return i + 1;
    }
    return INVALID_HANDLE;
}

int DeviceIoControl(intptr_t device, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
    uint32_t *returned, void *overlapped)
{
    STORAGE_PROPERTY_QUERY *query = in;
    STORAGE_DEVICE_DESCRIPTOR *desc = out;
    int line = (int)device - 1, i;
    uint32_t offset = sizeof *desc, *offsets[] = { &desc->VendorIdOffset, &desc->ProductIdOffset,
        &desc->ProductRevisionOffset, &desc->SerialNumberOffset };
    if (code != 0x2D1400 || inSize < sizeof *query || query->PropertyId || query->QueryType
        || line < 0 || line >= load()) return 0;
    for (i = 0; i < 4; i++) offset += strlen(table[line].f[VENDOR + i]) + 1;
    if (outSize < offset) return 0;
    memset(desc, 0, sizeof *desc);
    desc->Version = sizeof *desc;
    desc->Size = offset;
    desc->RemovableMedia = is_usb(line);
    desc->BusType = is_usb(line) ? 7 : strcasecmp(table[line].f[BUS], "sata") == 0 ? 11 : 0;
    offset = sizeof *desc;
    for (i = 0; i < 4; i++) {
        *offsets[i] = offset;
        strcpy((char *)out + offset, table[line].f[VENDOR + i]);
        offset += strlen(table[line].f[VENDOR + i]) + 1;
    }
    *returned = offset;
    return 1;
}

int CloseHandle(intptr_t handle) { return 1; }

static uint32_t errorMode;

uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t previous = errorMode;
    errorMode = mode;
    return previous;
}

/* setupapi: a set holds its interface class; members are the lines of that class. */

static int member(const GUID *set, uint32_t index, int n)
{
    int usb = !memcmp(set, &USB_CLASS, sizeof *set), i;
    for (i = 0; i < n; i++)
        if ((!usb || is_usb(i)) && index-- == 0) return i;
    return -1;
}

intptr_t SetupDiGetClassDevs(const GUID *classGuid, uint32_t enumerator, void *parent, uint32_t flags)
{
    GUID *set;
    if (memcmp(classGuid, &VOLUME_CLASS, sizeof *classGuid) && memcmp(classGuid, &USB_CLASS, sizeof *classGuid))
        return INVALID_HANDLE;
    set = malloc(sizeof *set);
    *set = *classGuid;
    return (intptr_t)set;
}

int SetupDiEnumDeviceInterfaces(GUID *set, void *devInfo, const GUID *classGuid, uint32_t index,
    SP_DEVICE_INTERFACE_DATA *data)
{
    if ((intptr_t)set == INVALID_HANDLE || data->cbSize != sizeof *data || memcmp(set, classGuid, sizeof *set)
        || member(set, index, load()) < 0) return 0;
    data->InterfaceClassGuid = *set;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(GUID *set, SP_DEVICE_INTERFACE_DATA *data, uint32_t *detail, uint32_t size,
    uint32_t *required, SP_DEVINFO_DATA *devInfo)
{
    char path[512], id[256];
    int usb = !memcmp(set, &USB_CLASS, sizeof *set), line = member(set, (uint32_t)data->Reserved, load());
    uint32_t needed;
    if (line < 0) return 0;
    if (usb) {
        usb_id(line, '#', id);
        sprintf(path, "\\\\?\\%s#{A5DCBF10-6530-11D2-901F-00C04FB951ED}", id);
    } else volume_path(line, path);
    needed = sizeof(uint32_t) + strlen(path) + 1;
    if (required) *required = needed;
    /* cbSize is the ANSI header size: 8 on 64-bit, 5 on 32-bit. */
    if (!detail || size < needed || *detail != (sizeof(void *) == 8 ? 8 : 5)) return 0;
    strcpy((char *)(detail + 1), path);
    if (devInfo) {
        if (devInfo->cbSize != sizeof *devInfo) return 0;
        devInfo->DevInst = 2 * line + (usb ? 2 : 3);
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(GUID *set)
{
    if ((intptr_t)set == INVALID_HANDLE) return 0;
    free(set);
    return 1;
}

/* cfgmgr32 */

/* The line of a node, or -1 where there is no such node. */
static int node_line(uint32_t node, int n)
{
    int line = ((int)node - 2) / 2;
    if (node < 2 || line >= n || (node % 2 == 0 && !is_usb(line))) return -1;
    return line;
}

uint32_t CM_Get_Child(uint32_t *child, uint32_t node, uint32_t flags)
{
    if (node % 2 || node_line(node, load()) < 0) return CR_NO_SUCH_DEVNODE;
    *child = node + 1;
    return 0;
}

uint32_t CM_Get_Sibling(uint32_t *sibling, uint32_t node, uint32_t flags)
{
    int n = load(), line = node_line(node, n);
    if (line < 0 || node % 2) return CR_NO_SUCH_DEVNODE;
    while (++line < n)
        if (is_usb(line)) {
            *sibling = 2 * line + 2;
            return 0;
        }
    return CR_NO_SUCH_DEVNODE;
}

static int device_id(uint32_t node, char *out)
{
    int line = node_line(node, load());
    if (line < 0) return 0;
    if (node % 2) disk_id(line, '\\', out);
    else usb_id(line, '\\', out);
    return 1;
}

uint32_t CM_Get_Device_ID_Size(uint32_t *length, uint32_t node, uint32_t flags)
{
    char id[512];
    if (!device_id(node, id)) return CR_NO_SUCH_DEVNODE;
    *length = strlen(id);
    return 0;
}

uint32_t CM_Get_Device_ID(uint32_t node, char *buffer, uint32_t length, uint32_t flags)
{
    char id[512];
    if (!device_id(node, id)) return CR_NO_SUCH_DEVNODE;
    if (length < strlen(id) + 1) return CR_BUFFER_SMALL;
    strcpy(buffer, id);
    return 0;
}
