/*
 * Stand-in for Windows' difxapi.dll, built as libdifxapi.so for Mono on Linux.
 *
 * DriverPackageInstall copies the INF into a driver-store folder, the one that the environment
 * variable DIFXAPI_DRIVER_STORE names, reports each step through the log callback, and succeeds
 * when a device of the setupapi stand-in's device table has a hardware ID that the INF names;
 * otherwise it returns ERROR_NO_SUCH_DEVINST. DriverPackageGetPath returns the stored INF's path.
 * Strings are the platform's Auto strings (UTF-8 under Mono).
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#include "setupapi.h"

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_WRITE_FAULT 29
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define ERROR_DRIVER_PACKAGE_NOT_IN_STORE 0xE0000302

#define SPDRP_HARDWAREID 0x01
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* The DIFXAPI_LOG event types. */
enum { DIFXAPI_SUCCESS, DIFXAPI_INFO, DIFXAPI_WARNING, DIFXAPI_ERROR };

typedef void (*difxapi_log_callback)(int event_type, uint32_t error, const char *event_description, void *callback_context);

static difxapi_log_callback log_callback;
static void *log_context;

void DIFXAPISetLogCallback(difxapi_log_callback callback, void *callback_context)
{
    log_callback = callback;
    log_context = callback_context;
}

static void report(int event_type, uint32_t error, const char *format, const char *argument)
{
    char text[2048];

    if (log_callback == NULL)
        return;
    snprintf(text, sizeof(text), format, argument);
    log_callback(event_type, error, text, log_context);
}

/* Builds the path that the INF has in the driver store; 0 when no store is named. */
static int store_path(const char *inf_path, char *path, size_t size)
{
    const char *store = getenv("DIFXAPI_DRIVER_STORE");
    const char *name = strrchr(inf_path, '/');

    if (store == NULL || *store == '\0')
        return 0;
    snprintf(path, size, "%s/%s", store, name ? name + 1 : inf_path);
    return 1;
}

static int copy_file(const char *source, const char *destination)
{
    FILE *in = fopen(source, "rb");
    FILE *out = in ? fopen(destination, "wb") : NULL;
    char buffer[4096];
    size_t count;
    int ok = (out != NULL);

    while (ok && (count = fread(buffer, 1, sizeof(buffer), in)) > 0)
        ok = (fwrite(buffer, 1, count, out) == count);
    if (out != NULL && fclose(out) != 0)
        ok = 0;
    if (in != NULL)
        fclose(in);
    return ok;
}

/* True when a line of the INF names the ID as one of its ',' or '=' separated values. */
static int inf_names(const char *inf_path, const char *hardware_id)
{
    FILE *file = fopen(inf_path, "r");
    char line[2048];
    int found = 0;

    while (file != NULL && !found && fgets(line, sizeof(line), file) != NULL)
    {
        char *rest = line;
        char *value;

        rest[strcspn(rest, ";\r\n")] = '\0'; /* ';' starts a comment */
        while (!found && (value = strsep(&rest, ",=")) != NULL)
        {
            char *end;

            while (isspace((unsigned char)*value))
                value++;
            end = value + strlen(value);
            while (end > value && isspace((unsigned char)end[-1]))
                *--end = '\0';
            found = (*value != '\0' && strcasecmp(value, hardware_id) == 0);
        }
    }
    if (file != NULL)
        fclose(file);
    return found;
}

/* True when a device of the table has a hardware ID that the INF names. */
static int device_matches(const char *inf_path)
{
    void *set = SetupDiGetClassDevs(NULL, NULL, NULL, 0);
    SP_DEVINFO_DATA data = { sizeof(SP_DEVINFO_DATA) };
    uint32_t index;
    int found = 0;

    if (set == INVALID_HANDLE_VALUE)
        return 0;
    for (index = 0; !found && SetupDiEnumDeviceInfo(set, index, &data); index++)
    {
        char ids[2048];
        const char *id;
        uint32_t type;
        uint32_t size;

        if (!SetupDiGetDeviceRegistryProperty(set, &data, SPDRP_HARDWAREID, &type, (uint8_t *)ids, sizeof(ids), &size))
            continue;
        for (id = ids; !found && *id != '\0'; id += strlen(id) + 1)
        {
            found = inf_names(inf_path, id);
            if (found)
                report(DIFXAPI_INFO, ERROR_SUCCESS, "A device matches hardware ID %s.", id);
        }
    }
    SetupDiDestroyDeviceInfoList(set);
    return found;
}

uint32_t DriverPackageInstall(const char *driver_package_inf_path, uint32_t flags, const void *installer_info,
                              int32_t *need_reboot)
{
    char stored[4096];
    struct stat status;

    (void)flags;
    (void)installer_info;
    if (need_reboot != NULL)
        *need_reboot = 0;

    report(DIFXAPI_INFO, ERROR_SUCCESS, "Installing driver package %s.", driver_package_inf_path);
    if (stat(driver_package_inf_path, &status) != 0 || !S_ISREG(status.st_mode))
    {
        report(DIFXAPI_ERROR, ERROR_FILE_NOT_FOUND, "INF file %s not found.", driver_package_inf_path);
        return ERROR_FILE_NOT_FOUND;
    }
    if (!store_path(driver_package_inf_path, stored, sizeof(stored)))
    {
        report(DIFXAPI_ERROR, ERROR_PATH_NOT_FOUND, "No driver store is set: %s is empty.", "DIFXAPI_DRIVER_STORE");
        return ERROR_PATH_NOT_FOUND;
    }
    if (!copy_file(driver_package_inf_path, stored))
    {
        report(DIFXAPI_ERROR, ERROR_WRITE_FAULT, "Could not copy the INF to %s.", stored);
        return ERROR_WRITE_FAULT;
    }
    report(DIFXAPI_SUCCESS, ERROR_SUCCESS, "Copied the INF to the driver store as %s.", stored);

    if (!device_matches(driver_package_inf_path))
    {
        report(DIFXAPI_WARNING, ERROR_NO_SUCH_DEVINST, "No present device matches %s.", driver_package_inf_path);
        return ERROR_NO_SUCH_DEVINST;
    }
    report(DIFXAPI_SUCCESS, ERROR_SUCCESS, "Installed driver package %s.", driver_package_inf_path);
    return ERROR_SUCCESS;
}

uint32_t DriverPackageGetPath(const char *driver_package_inf_path, char *dest_inf_path, uint32_t *num_of_chars)
{
    char stored[4096];
    struct stat status;
    uint32_t size;

    if (!store_path(driver_package_inf_path, stored, sizeof(stored)) || stat(stored, &status) != 0)
        return ERROR_DRIVER_PACKAGE_NOT_IN_STORE;

    size = (uint32_t)strlen(stored) + 1;
    if (dest_inf_path == NULL || *num_of_chars < size)
    {
        *num_of_chars = size;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(dest_inf_path, stored, size);
    *num_of_chars = size;
    return ERROR_SUCCESS;
}
