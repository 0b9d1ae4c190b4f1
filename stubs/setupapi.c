/* Stand-in for Windows' setupapi.dll and cfgmgr32.dll: the calls RedirectedDevices makes, over a
 * device table read from the file named by SETUPAPI_DEVICES (no file: no devices).
 *
 * One device a line, tab-separated: instance, parent, class GUID, instance id, service, friendly
 * name, description, manufacturer, bus-reported name, container GUID; "-" for none. Strings go
 * out as UTF-16, as the Unicode entry points return them.
 *
 * Built twice, as libsetupapi.so and libcfgmgr32.so, beside the assembly that imports them:
 *     gcc -shared -fPIC -o libsetupapi.so setupapi.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { FIELDS = 10, INSTANCE = 0, PARENT, CLASS, ID, SERVICE, FRIENDLY, DESCRIPTION, MANUFACTURER, BUS_NAME, CONTAINER };

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid_t;
typedef struct { uint32_t size; guid_t class_id; uint32_t instance; uintptr_t reserved; } device_info_t;
typedef struct { guid_t format; uint32_t id; } property_key_t;
typedef struct { char *field[FIELDS]; } device_t;
typedef struct { device_t *devices; size_t count; } table_t;

static const guid_t bus_name_key = { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } };
static const guid_t container_key = { 0x8c7ed206, 0x3f8a, 0x4827, { 0xb3, 0xab, 0xae, 0x9e, 0x1f, 0xae, 0xfc, 0x6c } };

static table_t *load(void)
{
    table_t *table = calloc(1, sizeof *table);
    const char *name = getenv("SETUPAPI_DEVICES");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[4096];
    while (file && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        device_t device;
        char *rest = line;
        int count = 0;
        while (count < FIELDS && rest) {
            char *tab = strchr(rest, '\t');
            if (tab) *tab = 0;
            device.field[count++] = strcmp(rest, "-") ? strdup(rest) : NULL;
            rest = tab ? tab + 1 : NULL;
        }
        if (count < FIELDS || !device.field[INSTANCE]) {
            while (count > 0) free(device.field[--count]);
            continue;
        }
        table->devices = realloc(table->devices, (table->count + 1) * sizeof device);
        table->devices[table->count++] = device;
    }
    if (file) fclose(file);
    return table;
}

static void unload(table_t *table)
{
    for (size_t i = 0; i < table->count; i++)
        for (int f = 0; f < FIELDS; f++) free(table->devices[i].field[f]);
    free(table->devices);
    free(table);
}

static device_t *find(table_t *table, uint32_t instance)
{
    for (size_t i = 0; i < table->count; i++)
        if (strtoul(table->devices[i].field[INSTANCE], NULL, 10) == instance) return &table->devices[i];
    return NULL;
}

static int parse_guid(const char *text, guid_t *guid)
{
    unsigned int d[11];
    if (text && *text == '{') text++;
    if (!text || sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d[0], &d[1], &d[2], &d[3], &d[4],
            &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) != 11)
        return 0;
    guid->data1 = d[0];
    guid->data2 = (uint16_t)d[1];
    guid->data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++) guid->data4[i] = (uint8_t)d[3 + i];
    return 1;
}

/* Writes text as NUL-terminated UTF-16LE; returns the bytes needed, written only when they fit. */
static uint32_t utf16(const char *text, uint8_t *buffer, uint32_t capacity)
{
    uint32_t used = 0;
    const unsigned char *s = (const unsigned char *)text;
    for (;;) {
        uint32_t c = *s;
        int more = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        if (more) c &= 0x3F >> more;
        for (s++; more > 0 && (*s & 0xC0) == 0x80; more--, s++) c = (c << 6) | (*s & 0x3F);
        uint16_t units[2] = { (uint16_t)c, 0 };
        int n = 1;
        if (c > 0xFFFF) {
            units[0] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            units[1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
            n = 2;
        }
        for (int i = 0; i < n; i++, used += 2)
            if (used + 2 <= capacity) {
                buffer[used] = (uint8_t)units[i];
                buffer[used + 1] = (uint8_t)(units[i] >> 8);
            }
        if (c == 0) return used;
    }
}

static device_t *listed(table_t *table, device_info_t *info)
{
    return table && info && info->size == sizeof *info ? find(table, info->instance) : NULL;
}

void *SetupDiGetClassDevs(const guid_t *class_id, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    return load();
}

int SetupDiEnumDeviceInfo(table_t *table, uint32_t index, device_info_t *info)
{
    if (!table || !info || info->size != sizeof *info || index >= table->count) return 0;
    device_t *device = &table->devices[index];
    info->instance = (uint32_t)strtoul(device->field[INSTANCE], NULL, 10);
    if (!parse_guid(device->field[CLASS], &info->class_id)) memset(&info->class_id, 0, sizeof info->class_id);
    info->reserved = 0;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(table_t *table, device_info_t *info, uint32_t property, uint32_t *type,
    uint8_t *buffer, uint32_t capacity, uint32_t *required)
{
    device_t *device = listed(table, info);
    int field = property == 0 ? DESCRIPTION : property == 4 ? SERVICE : property == 11 ? MANUFACTURER
        : property == 12 ? FRIENDLY : -1;
    if (!device || field < 0 || !device->field[field]) return 0;
    *type = 1;
    *required = utf16(device->field[field], buffer, capacity);
    return *required <= capacity;
}

int SetupDiGetDeviceProperty(table_t *table, device_info_t *info, const property_key_t *key, uint32_t *type,
    uint8_t *buffer, uint32_t capacity, uint32_t *required, uint32_t flags)
{
    device_t *device = listed(table, info);
    if (!device || !key) return 0;
    if (!memcmp(&key->format, &bus_name_key, sizeof(guid_t)) && key->id == 4 && device->field[BUS_NAME]) {
        *type = 18;
        *required = utf16(device->field[BUS_NAME], buffer, capacity);
        return *required <= capacity;
    }
    guid_t container;
    if (!memcmp(&key->format, &container_key, sizeof(guid_t)) && key->id == 2
            && parse_guid(device->field[CONTAINER], &container)) {
        *type = 13;
        *required = sizeof container;
        if (capacity < sizeof container) return 0;
        memcpy(buffer, &container, sizeof container);
        return 1;
    }
    return 0;
}

int SetupDiDestroyDeviceInfoList(table_t *table)
{
    if (!table) return 0;
    unload(table);
    return 1;
}

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t instance, uint32_t flags)
{
    table_t *table = load();
    device_t *device = find(table, instance);
    uint32_t result = 0x0D; /* CR_NO_SUCH_DEVNODE */
    if (device && device->field[PARENT]) {
        *parent = (uint32_t)strtoul(device->field[PARENT], NULL, 10);
        result = 0;
    }
    unload(table);
    return result;
}

uint32_t CM_Get_Device_ID(uint32_t instance, uint16_t *id, int32_t capacity, uint32_t flags)
{
    table_t *table = load();
    device_t *device = find(table, instance);
    uint32_t result = 0x0D;
    if (device && device->field[ID]) {
        uint32_t needed = utf16(device->field[ID], (uint8_t *)id, capacity > 0 ? (uint32_t)capacity * 2 : 0);
        result = needed <= (uint32_t)capacity * 2 ? 0 : 0x1A; /* CR_BUFFER_SMALL */
    }
    unload(table);
    return result;
}
