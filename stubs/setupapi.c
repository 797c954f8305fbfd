/*
 * Stand-in for Windows' setupapi.dll, built as libsetupapi.so for Mono on Linux.
 *
 * It serves the devices of a plain text device table, the file that the environment variable
 * SETUPAPI_DEVICE_TABLE names (devices.txt beside this file is a sample). One device a line:
 *
 *   hardware IDs separated by ';' | description | friendly name | driver key | config flags
 *
 * An empty friendly name or driver key means the device lacks that property. Lines starting with
 * '#' are comments. Writing a property saves the table back to its file, so that a new list sees
 * the change. Errors are Windows' values, set in errno, which Mono hands to
 * Marshal.GetLastWin32Error. Strings are the platform's Auto strings (UTF-8 under Mono).
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "setupapi.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784

#define SPDRP_DEVICEDESC 0x00
#define SPDRP_HARDWAREID 0x01
#define SPDRP_DRIVER 0x09
#define SPDRP_CONFIGFLAGS 0x0A
#define SPDRP_FRIENDLYNAME 0x0C

#define REG_SZ 1
#define REG_DWORD 4
#define REG_MULTI_SZ 7

#define FIELD_SIZE 512

typedef struct
{
    char hardware_ids[FIELD_SIZE]; /* ';'-separated, as in the table */
    char description[FIELD_SIZE];
    char friendly_name[FIELD_SIZE];
    char driver[FIELD_SIZE];
    uint32_t config_flags;
} device_t;

typedef struct
{
    char path[FIELD_SIZE];
    int count;
    device_t *devices;
} info_set_t;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

static char *trim(char *text)
{
    char *end;

    while (*text == ' ' || *text == '\t')
        text++;
    end = text + strlen(text);
    while (end > text && strchr(" \t\r\n", end[-1]))
        *--end = '\0';
    return text;
}

static void copy_field(char *destination, const char *source)
{
    snprintf(destination, FIELD_SIZE, "%s", source);
}

static int parse_device(char *line, device_t *device)
{
    char *fields[5];
    int count = 0;
    char *cursor = line;

    while (count < 5)
    {
        char *bar = strchr(cursor, '|');
        fields[count++] = cursor;
        if (bar == NULL)
            break;
        *bar = '\0';
        cursor = bar + 1;
    }
    if (count != 5)
        return 0;

    memset(device, 0, sizeof(*device));
    copy_field(device->hardware_ids, trim(fields[0]));
    copy_field(device->description, trim(fields[1]));
    copy_field(device->friendly_name, trim(fields[2]));
    copy_field(device->driver, trim(fields[3]));
    device->config_flags = (uint32_t)strtoul(trim(fields[4]), NULL, 0);
    return 1;
}

static int save_table(const info_set_t *set)
{
    FILE *file = fopen(set->path, "w");
    int index;

    if (file == NULL)
        return 0;
    fputs("# hardware IDs | description | friendly name | driver | config flags\n", file);
    for (index = 0; index < set->count; index++)
    {
        const device_t *device = &set->devices[index];
        fprintf(file, "%s | %s | %s | %s | 0x%X\n", device->hardware_ids, device->description,
                device->friendly_name, device->driver, device->config_flags);
    }
    return fclose(file) == 0;
}

void *SetupDiGetClassDevs(const void *class_guid, const char *enumerator, void *hwnd_parent, uint32_t flags)
{
    const char *path = getenv("SETUPAPI_DEVICE_TABLE");
    char line[4 * FIELD_SIZE];
    info_set_t *set;
    FILE *file;

    (void)class_guid;
    (void)enumerator;
    (void)hwnd_parent;
    (void)flags;

    if (path == NULL || (file = fopen(path, "r")) == NULL)
    {
        errno = ERROR_INVALID_DATA;
        return INVALID_HANDLE_VALUE;
    }

    set = calloc(1, sizeof(*set));
    copy_field(set->path, path);
    while (fgets(line, sizeof(line), file) != NULL)
    {
        char *text = trim(line);
        device_t device;

        if (*text == '\0' || *text == '#' || !parse_device(text, &device))
            continue;
        set->devices = realloc(set->devices, (set->count + 1) * sizeof(device_t));
        set->devices[set->count++] = device;
    }
    fclose(file);

    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(void *device_info_set, uint32_t member_index, SP_DEVINFO_DATA *device_info_data)
{
    info_set_t *set = device_info_set;

    if (set == NULL || set == INVALID_HANDLE_VALUE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (device_info_data == NULL || device_info_data->cbSize != sizeof(SP_DEVINFO_DATA))
    {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (member_index >= (uint32_t)set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }

    memset(device_info_data->ClassGuid, 0, sizeof(device_info_data->ClassGuid));
    device_info_data->DevInst = member_index + 1;
    device_info_data->Reserved = 0;
    errno = 0;
    return 1;
}

/* Finds the set's device that the info data names, or sets errno and returns NULL. */
static device_t *find_device(void *device_info_set, const SP_DEVINFO_DATA *device_info_data)
{
    info_set_t *set = device_info_set;

    if (set == NULL || set == INVALID_HANDLE_VALUE)
    {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    if (device_info_data == NULL || device_info_data->DevInst == 0 ||
        device_info_data->DevInst > (uint32_t)set->count)
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return &set->devices[device_info_data->DevInst - 1];
}

/* The device's field for a string property, or NULL for any other property. */
static char *string_field(device_t *device, uint32_t property)
{
    switch (property)
    {
    case SPDRP_DEVICEDESC:
        return device->description;
    case SPDRP_DRIVER:
        return device->driver;
    case SPDRP_FRIENDLYNAME:
        return device->friendly_name;
    default:
        return NULL;
    }
}

int SetupDiGetDeviceRegistryProperty(void *device_info_set, SP_DEVINFO_DATA *device_info_data, uint32_t property,
                                     uint32_t *property_reg_data_type, uint8_t *property_buffer,
                                     uint32_t property_buffer_size, uint32_t *required_size)
{
    device_t *device = find_device(device_info_set, device_info_data);
    const char *text = device ? string_field(device, property) : NULL;
    uint8_t value[FIELD_SIZE + 1];
    uint32_t type = REG_SZ;
    uint32_t size = 0;

    if (device == NULL)
        return 0;

    if (text != NULL)
    {
        size = strlen(text) + 1;
        memcpy(value, text, size);
    }
    else if (property == SPDRP_CONFIGFLAGS)
    {
        type = REG_DWORD;
        size = sizeof(uint32_t);
        memcpy(value, &device->config_flags, size);
    }
    else if (property == SPDRP_HARDWAREID)
    {
        /* REG_MULTI_SZ: each ID ends with a NUL, and an empty string ends the list. */
        char ids[FIELD_SIZE];
        char *id;
        char *rest = ids;

        type = REG_MULTI_SZ;
        copy_field(ids, device->hardware_ids);
        while ((id = strsep(&rest, ";")) != NULL)
        {
            id = trim(id);
            if (*id == '\0')
                continue;
            memcpy(value + size, id, strlen(id) + 1);
            size += strlen(id) + 1;
        }
        value[size++] = '\0';
    }

    /* A property that the device lacks: an empty string or list, or one that it never has. */
    if (size <= 1)
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }

    if (property_reg_data_type != NULL)
        *property_reg_data_type = type;
    if (required_size != NULL)
        *required_size = size;
    if (property_buffer == NULL || property_buffer_size < size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }

    memcpy(property_buffer, value, size);
    errno = 0;
    return 1;
}

int SetupDiSetDeviceRegistryProperty(void *device_info_set, SP_DEVINFO_DATA *device_info_data, uint32_t property,
                                     const uint8_t *property_buffer, uint32_t property_buffer_size)
{
    device_t *device = find_device(device_info_set, device_info_data);
    char *field = device ? string_field(device, property) : NULL;

    if (device == NULL)
        return 0;

    if (field != NULL)
    {
        /* The size takes in the terminating NUL, as the registry asks of a REG_SZ value: the
           table cannot hold a value without one. An empty value removes the property. */
        char text[FIELD_SIZE] = { 0 };

        if (property_buffer_size >= FIELD_SIZE || (property_buffer == NULL && property_buffer_size != 0) ||
            (property_buffer_size != 0 && property_buffer[property_buffer_size - 1] != '\0'))
        {
            errno = ERROR_INVALID_DATA;
            return 0;
        }
        if (property_buffer_size != 0)
            memcpy(text, property_buffer, property_buffer_size);
        if (strpbrk(text, "|\n") != NULL)
        {
            errno = ERROR_INVALID_DATA;
            return 0;
        }
        copy_field(field, text);
    }
    else if (property == SPDRP_CONFIGFLAGS && property_buffer != NULL && property_buffer_size == sizeof(uint32_t))
    {
        memcpy(&device->config_flags, property_buffer, sizeof(uint32_t));
    }
    else
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }

    if (!save_table(device_info_set))
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *device_info_set)
{
    info_set_t *set = device_info_set;

    if (set == NULL || set == INVALID_HANDLE_VALUE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(set->devices);
    free(set);
    errno = 0;
    return 1;
}
