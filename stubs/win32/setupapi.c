/* Stand-in for the setupapi.dll functions RedirectedDevices imports, and (cfgmgr32.c) for the two
   cfgmgr32.dll ones. The device tree comes from the file named by USB_DEVICES: one device a line,
   tab-separated: instance, parent, service, device id, bus name, friendly name, description,
   with "-" for none. */
#include "devices.h"

#define LIST_HANDLE ((void *)(intptr_t)0x5e7)

typedef struct { uint32_t size; uint8_t class_guid[16]; uint32_t instance; uintptr_t reserved; } device_info;

void *SetupDiGetClassDevsW(void *class_id, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    (void)enumerator; (void)parent;
    /* Without a class GUID only DIGCF_ALLCLASSES (0x4) lists the devices themselves. */
    if (!class_id && !(flags & 0x4)) return (void *)(intptr_t)-1;
    load_devices();
    return LIST_HANDLE;
}

int SetupDiEnumDeviceInfo(void *list, uint32_t index, device_info *info)
{
    if (list != LIST_HANDLE || index >= device_count) return 0;
    info->instance = devices[index].instance;
    return 1;
}

/* Writes a string property as UTF-16 with its NUL; "-" means the device has none. */
static int string_property(const char *value, uint32_t *type, uint32_t kind, uint8_t *buffer, uint32_t capacity, uint32_t *required)
{
    if (!value || strcmp(value, "-") == 0) return 0;
    *type = kind;
    *required = to_utf16(value, (uint16_t *)buffer, capacity / 2) * 2;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(void *list, device_info *info, uint32_t property, uint32_t *type,
                                      uint8_t *buffer, uint32_t capacity, uint32_t *required)
{
    const device *found = find_device(info->instance);
    if (list != LIST_HANDLE || !found) return 0;
    switch (property) {
    case 4: return string_property(found->service, type, 1, buffer, capacity, required);
    case 12: return string_property(found->friendly, type, 1, buffer, capacity, required);
    case 0: return string_property(found->description, type, 1, buffer, capacity, required);
    }
    return 0;
}

/* Only DEVPKEY_Device_BusReportedDeviceDesc (property id 4) is known. */
int SetupDiGetDevicePropertyW(void *list, device_info *info, const uint8_t *key, uint32_t *type,
                              uint8_t *buffer, uint32_t capacity, uint32_t *required, uint32_t flags)
{
    const device *found = find_device(info->instance);
    (void)flags;
    if (list != LIST_HANDLE || !found || *(const uint32_t *)(key + 16) != 4) return 0;
    return string_property(found->bus_name, type, 18, buffer, capacity, required);
}

int SetupDiDestroyDeviceInfoList(void *list) { return list == LIST_HANDLE; }

int SetupDiGetDeviceRegistryProperty(void *l, device_info *i, uint32_t p, uint32_t *t, uint8_t *b, uint32_t c, uint32_t *r)
{ return SetupDiGetDeviceRegistryPropertyW(l, i, p, t, b, c, r); }
int SetupDiGetDeviceProperty(void *l, device_info *i, const uint8_t *k, uint32_t *t, uint8_t *b, uint32_t c, uint32_t *r, uint32_t f)
{ return SetupDiGetDevicePropertyW(l, i, k, t, b, c, r, f); }
void *SetupDiGetClassDevs(void *c, const uint16_t *e, void *p, uint32_t f) { return SetupDiGetClassDevsW(c, e, p, f); }
