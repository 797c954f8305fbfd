/*
 * The part of Windows' setupapi.h that the stand-ins in this folder share: libsetupapi.so
 * implements these, and libdifxapi.so reads the device table through them.
 */
#ifndef SETUPAPI_H
#define SETUPAPI_H

#include <stdint.h>

typedef struct
{
    uint32_t cbSize;
    uint8_t ClassGuid[16];
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

void *SetupDiGetClassDevs(const void *class_guid, const char *enumerator, void *hwnd_parent, uint32_t flags);
int SetupDiEnumDeviceInfo(void *device_info_set, uint32_t member_index, SP_DEVINFO_DATA *device_info_data);
int SetupDiGetDeviceRegistryProperty(void *device_info_set, SP_DEVINFO_DATA *device_info_data, uint32_t property,
                                     uint32_t *property_reg_data_type, uint8_t *property_buffer,
                                     uint32_t property_buffer_size, uint32_t *required_size);
int SetupDiDestroyDeviceInfoList(void *device_info_set);

#endif
