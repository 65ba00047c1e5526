/* Stand-in for the Windows DLLs the program calls (kernel32, user32, advapi32, psapi), for
 * running under Mono on Linux. FenteTor.exe.config maps those DLL names to libwinstub.so.
 * Answers come from this machine (uptime, memory) and from the STANDIN_* environment:
 *   STANDIN_FOREGROUND_PID  the process that owns the foreground window (none when unset)
 *   STANDIN_IDLE_SECONDS    seconds since the last mouse or keyboard input (0 when unset)
 *   STANDIN_ETW             folder of trace input: <session>.events, drivers.txt, dosdevices.txt */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <pthread.h>
#include <sys/sysinfo.h>

/* ---- kernel32 ---- */
uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}
uint32_t GetTickCount(void) { return (uint32_t)GetTickCount64(); }

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (sysinfo(&si) != 0) return 0;
    uint64_t u = si.mem_unit;
    m->ullTotalPhys = si.totalram * u;
    m->ullAvailPhys = (si.freeram + si.bufferram) * u;
    m->ullTotalPageFile = (si.totalram + si.totalswap) * u;          /* page file = RAM + swap */
    m->ullAvailPageFile = m->ullAvailPhys + si.freeswap * u;
    m->ullTotalVirtual = m->ullAvailVirtual = 1ULL << 47;
    m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
    return 1;
}

/* Job objects: succeed, nothing more (a Linux child is not killed with its parent here). */
void *CreateJobObject(void *attr, const uint16_t *name) { (void)attr; (void)name; return (void *)1; }
int SetInformationJobObject(void *job, int cls, void *info, uint32_t len) { (void)job; (void)cls; (void)info; (void)len; return 1; }
int AssignProcessToJobObject(void *job, void *proc) { (void)job; (void)proc; return 1; }

/* UTF-16 (as Mono marshals CharSet.Unicode) to and from plain bytes. */
static void narrow(const uint16_t *w, char *out, size_t max)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < max; i++) out[i] = (char)w[i];
    out[i] = 0;
}
static int widen(const char *s, uint16_t *out, int max)
{
    int i = 0;
    for (; s[i] && i + 1 < max; i++) out[i] = (uint16_t)(unsigned char)s[i];
    out[i] = 0;
    return i;
}

static FILE *etw_file(const char *name)
{
    const char *dir = getenv("STANDIN_ETW");
    char path[1024];
    if (!dir || !*dir) return NULL;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return fopen(path, "r");
}

/* dosdevices.txt: "C: \Device\HarddiskVolume3" a line. */
uint32_t QueryDosDeviceW(const uint16_t *device, uint16_t *target, uint32_t max)
{
    char want[64], dev[64], tgt[512];
    narrow(device, want, sizeof want);
    FILE *f = etw_file("dosdevices.txt");
    if (!f) return 0;
    uint32_t n = 0;
    while (fscanf(f, "%63s %511s", dev, tgt) == 2)
        if (strcasecmp(dev, want) == 0 && strlen(tgt) + 2 <= max) {
            n = (uint32_t)widen(tgt, target, (int)max - 1) + 1;
            target[n] = 0;
            n++;
            break;
        }
    fclose(f);
    return n;
}

/* ---- user32 ---- */
void *GetForegroundWindow(void)
{
    const char *p = getenv("STANDIN_FOREGROUND_PID");
    return p && *p ? (void *)1 : NULL;
}
uint32_t GetWindowThreadProcessId(void *h, int32_t *pid)
{
    const char *p = getenv("STANDIN_FOREGROUND_PID");
    *pid = h && p ? atoi(p) : 0;
    return h && p ? 1 : 0;
}
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
int GetLastInputInfo(LASTINPUTINFO *li)
{
    const char *s = getenv("STANDIN_IDLE_SECONDS");
    li->dwTime = GetTickCount() - (uint32_t)((s ? atof(s) : 0) * 1000);
    return 1;
}

/* ---- advapi32: real-time trace sessions, fed from STANDIN_ETW/<session>.events ---- */
#define MAX_SESSIONS 16
static struct { char name[256]; int running; void *callback; } sessions[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find_session(const char *name)
{
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].name[0] && strcmp(sessions[i].name, name) == 0) return i;
    return -1;
}

int StartTrace(uint64_t *handle, const uint16_t *name, void *props)
{
    char n[256]; (void)props;
    narrow(name, n, sizeof n);
    pthread_mutex_lock(&lock);
    int i = find_session(n), rc = 0;
    if (i >= 0 && sessions[i].running) rc = 183;   /* ERROR_ALREADY_EXISTS */
    else {
        if (i < 0) for (i = 0; i < MAX_SESSIONS && sessions[i].name[0]; i++) {}
        if (i >= MAX_SESSIONS) rc = 8;             /* ERROR_NOT_ENOUGH_MEMORY */
        else { strcpy(sessions[i].name, n); sessions[i].running = 1; *handle = (uint64_t)i + 1; }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int ControlTrace(uint64_t handle, const uint16_t *name, void *props, uint32_t code)
{
    char n[256]; (void)handle; (void)props;
    narrow(name, n, sizeof n);
    pthread_mutex_lock(&lock);
    int i = find_session(n), rc = 4201;            /* ERROR_WMI_INSTANCE_NOT_FOUND */
    if (i >= 0 && sessions[i].running) { if (code == 1) sessions[i].running = 0; rc = 0; }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* EVENT_TRACE_LOGFILEW (x64): LoggerName 8, EventRecordCallback 424. */
uint64_t OpenTraceW(unsigned char *logfile)
{
    char n[256];
    narrow(*(uint16_t **)(logfile + 8), n, sizeof n);
    pthread_mutex_lock(&lock);
    int i = find_session(n);
    if (i >= 0) sessions[i].callback = *(void **)(logfile + 424);
    pthread_mutex_unlock(&lock);
    return i >= 0 ? (uint64_t)i + 1 : UINT64_MAX;
}

static int parse_guid(const char *s, unsigned char *out)
{
    unsigned int d1, d2, d3, b[8];
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
    memcpy(out, &d1, 4);
    uint16_t w2 = (uint16_t)d2, w3 = (uint16_t)d3;
    memcpy(out + 4, &w2, 2); memcpy(out + 6, &w3, 2);
    for (int k = 0; k < 8; k++) out[8 + k] = (unsigned char)b[k];
    return 1;
}

/* One EVENT_RECORD per line, "provider-guid opcode pid timestamp payload-hex", then wait for
 * ControlTrace to stop the session. */
int ProcessTrace(uint64_t *handles, uint32_t count, void *start, void *end)
{
    (void)start; (void)end;
    if (count < 1 || handles[0] < 1 || handles[0] > MAX_SESSIONS) return 6;   /* ERROR_INVALID_HANDLE */
    int i = (int)handles[0] - 1;
    void (*cb)(void *) = (void (*)(void *))sessions[i].callback;
    char file[300];
    snprintf(file, sizeof file, "%s.events", sessions[i].name);
    FILE *f = etw_file(file);
    if (f) {
        char guid[64], hex[8192];
        unsigned int op; int pid; long long ts;
        unsigned char data[4096];   /* each replay its own, as sessions may replay at once */
        while (fscanf(f, "%63s %u %d %lld %8191s", guid, &op, &pid, &ts, hex) == 5) {
            unsigned char rec[112];
            memset(rec, 0, sizeof rec);
            if (!parse_guid(guid, rec + 24)) continue;
            size_t len = strlen(hex) / 2;
            if (len > sizeof data) len = sizeof data;
            for (size_t k = 0; k < len; k++) { unsigned int v; sscanf(hex + 2 * k, "%2x", &v); data[k] = (unsigned char)v; }
            memcpy(rec + 12, &pid, 4);
            memcpy(rec + 16, &ts, 8);
            rec[45] = (unsigned char)op;
            uint16_t ulen = (uint16_t)len;
            memcpy(rec + 86, &ulen, 2);
            void *p = data;
            memcpy(rec + 96, &p, 8);
            if (cb) cb(rec);
        }
        fclose(f);
    }
    for (;;) {
        pthread_mutex_lock(&lock);
        int on = sessions[i].running;
        pthread_mutex_unlock(&lock);
        if (!on) return 0;
        usleep(50000);
    }
}

int CloseTrace(uint64_t handle) { (void)handle; return 0; }

/* ---- psapi: drivers.txt, "base-address-hex name" a line ---- */
int EnumDeviceDrivers(void **bases, uint32_t cb, uint32_t *needed)
{
    FILE *f = etw_file("drivers.txt");
    uint32_t n = 0;
    unsigned long long base; char name[260];
    if (f) {
        while (fscanf(f, "%llx %259s", &base, name) == 2) {
            if (bases && (n + 1) * sizeof(void *) <= cb) bases[n] = (void *)(uintptr_t)base;
            n++;
        }
        fclose(f);
    }
    *needed = n * (uint32_t)sizeof(void *);
    return 1;
}

int GetDeviceDriverBaseNameW(void *image, uint16_t *out, int size)
{
    FILE *f = etw_file("drivers.txt");
    unsigned long long base; char name[260];
    int n = 0;
    if (!f) return 0;
    while (fscanf(f, "%llx %259s", &base, name) == 2)
        if ((void *)(uintptr_t)base == image) { n = widen(name, out, size); break; }
    fclose(f);
    return n;
}
