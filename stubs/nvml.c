/* Stand-in for NVIDIA's nvml.dll (libnvml.so under Mono): the NVML calls the program makes,
 * answered from the key=value file named by STANDIN_NVML. Without that file nvmlInit_v2 fails,
 * as on a PC with no NVIDIA driver. Keys: name, driver, temperature, gpu_util, mem_util,
 * core_clock, mem_clock, power_mw, power_limit_mw, mem_total, mem_used, fans (percentages,
 * comma-separated), pstate, pcie_gen, pcie_width, throttle (reasons bitmask), encoder, decoder. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NVML_SUCCESS 0
#define NVML_ERROR_UNINITIALIZED 1
#define NVML_ERROR_INVALID_ARGUMENT 2
#define NVML_ERROR_NOT_SUPPORTED 3
#define NVML_ERROR_DRIVER_NOT_LOADED 9

static int loaded;

/* The value of key in the file, read afresh on each call so readings follow the file. */
static int value(const char *key, char *out, size_t max)
{
    const char *path = getenv("STANDIN_NVML");
    char line[512];
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    int found = 0;
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        if (strcmp(line, key) != 0) continue;
        char *v = eq + 1;
        v[strcspn(v, "\r\n")] = 0;
        snprintf(out, max, "%s", v);
        found = 1;
    }
    fclose(f);
    return found;
}
static int number(const char *key, unsigned long long *out)
{
    char v[128];
    if (!loaded) return NVML_ERROR_UNINITIALIZED;
    if (!value(key, v, sizeof v)) return NVML_ERROR_NOT_SUPPORTED;
    *out = strtoull(v, NULL, 0);
    return NVML_SUCCESS;
}
static int u32(const char *key, unsigned int *out)
{
    unsigned long long v = 0;
    int rc = number(key, &v);
    if (rc == NVML_SUCCESS) *out = (unsigned int)v;
    return rc;
}
static int text(const char *key, char *out, unsigned int len)
{
    char v[256];
    if (!loaded) return NVML_ERROR_UNINITIALIZED;
    if (!value(key, v, sizeof v)) return NVML_ERROR_NOT_SUPPORTED;
    if (strlen(v) + 1 > len) return NVML_ERROR_INVALID_ARGUMENT;
    strcpy(out, v);
    return NVML_SUCCESS;
}

int nvmlInit_v2(void)
{
    const char *path = getenv("STANDIN_NVML");
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    if (!f) return NVML_ERROR_DRIVER_NOT_LOADED;
    fclose(f);
    loaded = 1;
    return NVML_SUCCESS;
}
int nvmlDeviceGetCount_v2(unsigned int *count) { if (!loaded) return NVML_ERROR_UNINITIALIZED; *count = 1; return NVML_SUCCESS; }
int nvmlDeviceGetHandleByIndex_v2(unsigned int i, void **dev) { if (!loaded) return NVML_ERROR_UNINITIALIZED; if (i != 0) return NVML_ERROR_INVALID_ARGUMENT; *dev = (void *)1; return NVML_SUCCESS; }
int nvmlDeviceGetName(void *d, char *name, unsigned int len) { (void)d; return text("name", name, len); }
int nvmlSystemGetDriverVersion(char *v, unsigned int len) { return text("driver", v, len); }
int nvmlDeviceGetEnforcedPowerLimit(void *d, unsigned int *mw) { (void)d; return u32("power_limit_mw", mw); }
int nvmlDeviceGetPowerUsage(void *d, unsigned int *mw) { (void)d; return u32("power_mw", mw); }
int nvmlDeviceGetTemperature(void *d, int sensor, unsigned int *t) { (void)d; return sensor == 0 ? u32("temperature", t) : NVML_ERROR_INVALID_ARGUMENT; }

typedef struct { unsigned int gpu, memory; } nvmlUtilization_t;
int nvmlDeviceGetUtilizationRates(void *d, nvmlUtilization_t *u)
{
    (void)d;
    int rc = u32("gpu_util", &u->gpu);
    return rc ? rc : u32("mem_util", &u->memory);
}
/* 0 = graphics clock, 2 = memory clock */
int nvmlDeviceGetClockInfo(void *d, int type, unsigned int *mhz)
{
    (void)d;
    return type == 0 ? u32("core_clock", mhz) : type == 2 ? u32("mem_clock", mhz) : NVML_ERROR_NOT_SUPPORTED;
}
typedef struct { unsigned long long total, free, used; } nvmlMemory_t;
int nvmlDeviceGetMemoryInfo(void *d, nvmlMemory_t *m)
{
    (void)d;
    int rc = number("mem_total", &m->total);
    if (rc == NVML_SUCCESS) rc = number("mem_used", &m->used);
    if (rc == NVML_SUCCESS) m->free = m->total > m->used ? m->total - m->used : 0;
    return rc;
}
int nvmlDeviceGetEncoderUtilization(void *d, unsigned int *u, unsigned int *us) { (void)d; *us = 167000; return u32("encoder", u); }
int nvmlDeviceGetDecoderUtilization(void *d, unsigned int *u, unsigned int *us) { (void)d; *us = 167000; return u32("decoder", u); }
int nvmlDeviceGetPerformanceState(void *d, int *p) { (void)d; return u32("pstate", (unsigned int *)p); }
int nvmlDeviceGetCurrPcieLinkGeneration(void *d, unsigned int *g) { (void)d; return u32("pcie_gen", g); }
int nvmlDeviceGetCurrPcieLinkWidth(void *d, unsigned int *w) { (void)d; return u32("pcie_width", w); }
int nvmlDeviceGetCurrentClocksThrottleReasons(void *d, unsigned long long *r) { (void)d; return number("throttle", r); }

/* fans=55,60 */
static int fan(unsigned int i, unsigned int *pct, unsigned int *count)
{
    char v[128];
    if (!loaded) return NVML_ERROR_UNINITIALIZED;
    if (!value("fans", v, sizeof v) || !*v) { *count = 0; return NVML_ERROR_NOT_SUPPORTED; }
    unsigned int n = 0;
    for (char *t = strtok(v, ","); t; t = strtok(NULL, ","), n++) if (n == i && pct) *pct = (unsigned int)atoi(t);
    *count = n;
    return i < n || !pct ? NVML_SUCCESS : NVML_ERROR_INVALID_ARGUMENT;
}
int nvmlDeviceGetNumFans(void *d, unsigned int *n) { (void)d; return fan(0, NULL, n); }
int nvmlDeviceGetFanSpeed_v2(void *d, unsigned int i, unsigned int *pct) { unsigned int n; (void)d; return fan(i, pct, &n); }
int nvmlDeviceGetFanSpeed(void *d, unsigned int *pct) { unsigned int n; (void)d; return fan(0, pct, &n); }
