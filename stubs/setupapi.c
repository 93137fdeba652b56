/*
 * Stand-in for the Windows device installer API (setupapi.dll) and the wireless adapter behind
 * it, for running the service on Mono. It is not the product's code: it exports only the
 * functions DevAccessUtil imports, with plain names as Mono binds CharSet.Auto imports on Linux.
 * The present network devices are the hardware IDs listed in $SETUPAPI_STANDIN_DEVICES,
 * separated by ';', one device each. Each device starts enabled, and DIF_PROPERTYCHANGE turns
 * it on or off in this process's memory. Errors are reported through errno, which Mono reads for
 * SetLastError imports.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0xD
#define DN_DRIVER_LOADED 0x2
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 22
#define MAX_DEVICES 16

typedef struct { unsigned char bytes[16]; } GUID;

typedef struct {
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    uint32_t cbSize, InstallFunction;   /* SP_CLASSINSTALL_HEADER */
    uint32_t StateChange, Scope, HwProfile;
} SP_PROPCHANGE_PARAMS;

typedef struct {
    GUID class_guid;
    SP_PROPCHANGE_PARAMS params;        /* set by SetupDiSetClassInstallParams */
    uint32_t params_devinst;
} DEVICE_SET;

static char *hardware_ids[MAX_DEVICES];
static int enabled[MAX_DEVICES];
static int device_count = -1;

/* Reads the device list once: DevInst n + 1 is the n-th listed hardware ID. */
static void load_devices(void)
{
    const char *list = getenv("SETUPAPI_STANDIN_DEVICES");
    char *copy, *id, *save = NULL;
    if (device_count >= 0)
        return;
    device_count = 0;
    if (!list)
        return;
    copy = strdup(list);
    for (id = strtok_r(copy, ";", &save); id && device_count < MAX_DEVICES; id = strtok_r(NULL, ";", &save)) {
        hardware_ids[device_count] = strdup(id);
        enabled[device_count++] = 1;
    }
    free(copy);
}

static int device_index(const SP_DEVINFO_DATA *data)
{
    if (!data || data->DevInst < 1 || (int)data->DevInst > device_count)
        return -1;
    return (int)data->DevInst - 1;
}

void *SetupDiGetClassDevs(const GUID *class_guid, const char *enumerator, void *parent, uint32_t flags)
{
    DEVICE_SET *set;
    (void)enumerator; (void)parent; (void)flags;
    load_devices();
    set = calloc(1, sizeof(DEVICE_SET));
    if (!set)
        return (void *)(intptr_t)-1;
    if (class_guid)
        set->class_guid = *class_guid;
    return set;
}

int SetupDiEnumDeviceInfo(DEVICE_SET *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (!set || !data) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if ((int)index >= device_count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->ClassGuid = set->class_guid;
    data->DevInst = index + 1;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(DEVICE_SET *set, SP_DEVINFO_DATA *data, uint32_t property,
                                     uint32_t *type, unsigned char *buffer, uint32_t size,
                                     uint32_t *required)
{
    int n = device_index(data);
    uint32_t length;
    if (!set || n < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (property != SPDRP_HARDWAREID) {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    length = (uint32_t)strlen(hardware_ids[n]) + 2;     /* REG_MULTI_SZ: two closing NULs */
    if (required)
        *required = length;
    if (type)
        *type = REG_MULTI_SZ;
    if (!buffer || size < length) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(buffer, hardware_ids[n], length - 1);
    buffer[length - 1] = '\0';
    return 1;
}

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devinst, uint32_t flags)
{
    SP_DEVINFO_DATA data;
    int n;
    (void)flags;
    data.DevInst = devinst;
    n = device_index(&data);
    if (n < 0 || !status || !problem)
        return CR_NO_SUCH_DEVNODE;
    *status = enabled[n] ? (DN_DRIVER_LOADED | DN_STARTED) : DN_HAS_PROBLEM;
    *problem = enabled[n] ? 0 : CM_PROB_DISABLED;
    return CR_SUCCESS;
}

int SetupDiSetClassInstallParams(DEVICE_SET *set, SP_DEVINFO_DATA *data,
                                 const SP_PROPCHANGE_PARAMS *params, uint32_t size)
{
    if (!set || device_index(data) < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!params || size < sizeof(SP_PROPCHANGE_PARAMS)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    set->params = *params;
    set->params_devinst = data->DevInst;
    return 1;
}

int SetupDiCallClassInstaller(uint32_t function, DEVICE_SET *set, SP_DEVINFO_DATA *data)
{
    int n = device_index(data);
    if (!set || n < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (function != DIF_PROPERTYCHANGE || set->params.InstallFunction != DIF_PROPERTYCHANGE
        || set->params_devinst != data->DevInst
        || (set->params.StateChange != DICS_ENABLE && set->params.StateChange != DICS_DISABLE)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    enabled[n] = set->params.StateChange == DICS_ENABLE;
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    if (!set) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(set);
    return 1;
}
