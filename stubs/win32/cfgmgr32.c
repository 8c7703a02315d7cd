/* Stand-in for CM_Get_Parent and CM_Get_Device_ID from cfgmgr32.dll over the USB_DEVICES table
   (see setupapi.c). */
#include "devices.h"

#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t instance, uint32_t flags)
{
    const device *found;
    (void)flags;
    load_devices();
    found = find_device(instance);
    if (!found || !found->has_parent) return CR_NO_SUCH_DEVNODE;
    *parent = found->parent;
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_IDW(uint32_t instance, uint16_t *id, int capacity, uint32_t flags)
{
    const device *found;
    (void)flags;
    load_devices();
    found = find_device(instance);
    if (!found) return CR_NO_SUCH_DEVNODE;
    if ((int)strlen(found->device_id) >= capacity) return CR_BUFFER_SMALL;
    to_utf16(found->device_id, id, (uint32_t)capacity);
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_ID(uint32_t instance, uint16_t *id, int capacity, uint32_t flags)
{ return CM_Get_Device_IDW(instance, id, capacity, flags); }
