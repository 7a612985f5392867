/* Stand-in for the Windows calls that src/ makes (kernel32, tbs, user32), answered from Linux.
   Linux builds compile it to libnekohost.so; stubs/app.config maps the DLL names to it. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t len, load; uint64_t total, avail, tp, ap, tv, av, ae; } MemStatus;
typedef struct { uint32_t structVersion, tpmVersion, tpmInterfaceType, tpmImpRevision; } TpmInfo;

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static uint64_t meminfo(const char *name)
{
    char line[256];
    unsigned long long kb = 0;
    size_t n = strlen(name);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, name, n) == 0 && line[n] == ':') { sscanf(line + n + 1, "%llu", &kb); break; }
    fclose(f);
    return (uint64_t)kb * 1024;
}

int GlobalMemoryStatusEx(MemStatus *m)
{
    m->total = meminfo("MemTotal");
    m->avail = meminfo("MemAvailable");
    m->tp = m->ap = m->tv = m->av = m->ae = 0;
    m->load = m->total ? (uint32_t)(100 - m->avail * 100 / m->total) : 0;
    return m->total != 0;
}

/* 1 is legacy BIOS, 2 is UEFI */
int GetFirmwareType(int *t)
{
    *t = access("/sys/firmware/efi", F_OK) == 0 ? 2 : 1;
    return 1;
}

/* 0x8028400F is TBS_E_TPM_NOT_FOUND */
uint32_t Tbsi_GetDeviceInfo(uint32_t size, TpmInfo *info)
{
    unsigned major = 0;
    FILE *f = fopen("/sys/class/tpm/tpm0/tpm_version_major", "r");
    if (!f) return 0x8028400F;
    int got = fscanf(f, "%u", &major);
    fclose(f);
    if (got != 1 || size < sizeof *info) return 0x8028400F;
    memset(info, 0, sizeof *info);
    info->structVersion = 1;
    info->tpmVersion = major;
    return 0;
}

int SetProcessWorkingSetSize(void *process, void *min, void *max) { return 1; }

int SetProcessDpiAwarenessContext(void *context) { return 1; }
