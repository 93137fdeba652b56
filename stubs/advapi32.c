/*
 * Stand-in for the Windows Service Control Manager (advapi32.dll), for running the service on
 * Mono. It is not the product's code: it exports only the functions WirelessServiceUtil imports,
 * with plain names and UTF-8 strings as Mono binds CharSet.Auto imports on Linux, and keeps each
 * registered service as one file in the folder $SCM_STANDIN_DIR (default /tmp/scm-standin).
 * It launches nothing: StartService only records the state that QueryServiceStatus reports.
 * Errors are reported through errno, which Mono reads for SetLastError imports.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073
#define SERVICE_CONFIG_DESCRIPTION 1
#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4

typedef struct {
    uint32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode;
    uint32_t dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

typedef struct {
    char path[4096];        /* the service's file; empty for the manager's handle */
} HANDLE_DATA;

typedef struct {
    char display[1024], binary[4096], description[4096];
    unsigned type, start, state;
} SERVICE_DATA;

static const char *folder(void)
{
    const char *dir = getenv("SCM_STANDIN_DIR");
    return (dir && *dir) ? dir : "/tmp/scm-standin";
}

static void copy(char *to, size_t size, const char *from)
{
    snprintf(to, size, "%s", from ? from : "");
}

static int load(const char *path, SERVICE_DATA *s)
{
    char line[8192];
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    memset(s, 0, sizeof(*s));
    while (fgets(line, sizeof(line), f)) {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = '\0';
        value[strcspn(value, "\n")] = '\0';
        if (!strcmp(line, "DisplayName")) copy(s->display, sizeof(s->display), value);
        else if (!strcmp(line, "ImagePath")) copy(s->binary, sizeof(s->binary), value);
        else if (!strcmp(line, "Description")) copy(s->description, sizeof(s->description), value);
        else if (!strcmp(line, "Type")) s->type = (unsigned)strtoul(value, NULL, 10);
        else if (!strcmp(line, "Start")) s->start = (unsigned)strtoul(value, NULL, 10);
        else if (!strcmp(line, "State")) s->state = (unsigned)strtoul(value, NULL, 10);
    }
    fclose(f);
    return 1;
}

static int save(const char *path, const SERVICE_DATA *s)
{
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    fprintf(f, "DisplayName=%s\nImagePath=%s\nDescription=%s\nType=%u\nStart=%u\nState=%u\n",
            s->display, s->binary, s->description, s->type, s->start, s->state);
    return fclose(f) == 0;
}

static HANDLE_DATA *handle(const char *path)
{
    HANDLE_DATA *h = calloc(1, sizeof(HANDLE_DATA));
    if (h)
        copy(h->path, sizeof(h->path), path);
    return h;
}

static HANDLE_DATA *service_path(HANDLE_DATA *scm, const char *name, char *path, size_t size)
{
    if (!scm || scm->path[0] || !name || !*name || strchr(name, '/')) {
        errno = scm ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
        return NULL;
    }
    snprintf(path, size, "%s/%s", folder(), name);
    return scm;
}

void *OpenSCManager(const char *machine, const char *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    mkdir(folder(), 0755);
    return handle("");
}

void *OpenService(HANDLE_DATA *scm, const char *name, uint32_t desired)
{
    char path[4096];
    (void)desired;
    if (!service_path(scm, name, path, sizeof(path)))
        return NULL;
    if (access(path, F_OK) != 0) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return handle(path);
}

void *CreateService(HANDLE_DATA *scm, const char *name, const char *display, uint32_t desired,
                    uint32_t type, uint32_t start, uint32_t error_control, const char *binary,
                    const char *group, uint32_t *tag, const char *dependencies,
                    const char *account, const char *password)
{
    char path[4096];
    SERVICE_DATA s;
    (void)desired; (void)error_control; (void)group; (void)tag; (void)dependencies;
    (void)account; (void)password;
    if (!service_path(scm, name, path, sizeof(path)))
        return NULL;
    if (access(path, F_OK) == 0) {
        errno = ERROR_SERVICE_EXISTS;
        return NULL;
    }
    memset(&s, 0, sizeof(s));
    copy(s.display, sizeof(s.display), display ? display : name);
    copy(s.binary, sizeof(s.binary), binary);
    s.type = type;
    s.start = start;
    s.state = SERVICE_STOPPED;
    if (!save(path, &s))
        return NULL;
    return handle(path);
}

int ChangeServiceConfig2(HANDLE_DATA *svc, uint32_t level, const char **info)
{
    SERVICE_DATA s;
    if (!svc || !svc->path[0] || !load(svc->path, &s)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (level != SERVICE_CONFIG_DESCRIPTION || !info) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    copy(s.description, sizeof(s.description), *info);
    return save(svc->path, &s);
}

int QueryServiceStatus(HANDLE_DATA *svc, SERVICE_STATUS *status)
{
    SERVICE_DATA s;
    if (!svc || !svc->path[0] || !status || !load(svc->path, &s)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    memset(status, 0, sizeof(*status));
    status->dwServiceType = s.type;
    status->dwCurrentState = s.state;
    return 1;
}

int StartService(HANDLE_DATA *svc, uint32_t argc, const char **argv)
{
    SERVICE_DATA s;
    (void)argc; (void)argv;
    if (!svc || !svc->path[0] || !load(svc->path, &s)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (s.state == SERVICE_RUNNING) {
        errno = ERROR_SERVICE_ALREADY_RUNNING;
        return 0;
    }
    s.state = SERVICE_RUNNING;
    return save(svc->path, &s);
}

int DeleteService(HANDLE_DATA *svc)
{
    if (!svc || !svc->path[0] || unlink(svc->path) != 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

int CloseServiceHandle(HANDLE_DATA *h)
{
    if (!h) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(h);
    return 1;
}
