/* Part of the setupapi/cfgmgr32 stand-ins: reads the USB_DEVICES table (see setupapi.c). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t instance, parent;
    int has_parent;
    char *service, *device_id, *bus_name, *friendly, *description;
} device;

static device devices[256];
static uint32_t device_count;

/* Re-reads the table each time a device list is opened, so a changed file shows at the next scan. */
static void load_devices(void)
{
    const char *path = getenv("USB_DEVICES");
    char line[2048];
    FILE *file;
    for (uint32_t i = 0; i < device_count; i++) {
        free(devices[i].service); free(devices[i].device_id); free(devices[i].bus_name);
        free(devices[i].friendly); free(devices[i].description);
    }
    device_count = 0;
    if (!path || !(file = fopen(path, "r"))) return;
    while (device_count < 256 && fgets(line, sizeof line, file)) {
        char *fields[7], *rest = line;
        int count = 0;
        line[strcspn(line, "\r\n")] = 0;
        while (count < 7 && rest) { fields[count++] = rest; rest = strchr(rest, '\t'); if (rest) *rest++ = 0; }
        if (count < 7 || line[0] == '#') continue;
        device *d = &devices[device_count++];
        d->instance = (uint32_t)strtoul(fields[0], NULL, 10);
        d->has_parent = strcmp(fields[1], "-") != 0;
        d->parent = (uint32_t)strtoul(fields[1], NULL, 10);
        d->service = strdup(fields[2]); d->device_id = strdup(fields[3]); d->bus_name = strdup(fields[4]);
        d->friendly = strdup(fields[5]); d->description = strdup(fields[6]);
    }
    fclose(file);
}

static const device *find_device(uint32_t instance)
{
    for (uint32_t i = 0; i < device_count; i++) if (devices[i].instance == instance) return &devices[i];
    return NULL;
}

/* UTF-8 to NUL-terminated UTF-16 in at most capacity units; returns the units written with the NUL. */
static uint32_t to_utf16(const char *text, uint16_t *out, uint32_t capacity)
{
    const unsigned char *s = (const unsigned char *)text;
    uint32_t n = 0;
    if (capacity == 0) return 0;
    while (*s && n + 2 < capacity) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *s++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (uint16_t)(0xD800 + (c >> 10)); out[n++] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
        else out[n++] = (uint16_t)c;
    }
    out[n++] = 0;
    return n;
}
