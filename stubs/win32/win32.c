/*
 * Linux stand-in for the Windows DLLs kernel32.dll, iphlpapi.dll, rstrtmgr.dll, dnsapi.dll and
 * advapi32.dll, used by ProxSuitePRO under Mono (mapped by ProxSuitePRO.exe.config). It implements
 * only the functions the program imports, over /proc:
 *   kernel32  AttachConsole, GetStdHandle, OpenProcess, CloseHandle, VirtualQueryEx,
 *             ReadProcessMemory, GetModuleHandle, GetProcAddress, CheckRemoteDebuggerPresent
 *   iphlpapi  GetExtendedTcpTable (AF_INET, TCP_TABLE_OWNER_PID_ALL)
 *   rstrtmgr  RmStartSession, RmRegisterResources, RmGetList, RmEndSession
 *   dnsapi    DnsGetCacheDataTable (entries from the file named by DNS_CACHE_FILE)
 *   advapi32  SetKernelObjectSecurity (prctl(PR_SET_DUMPABLE, 0))
 *   ntdll     EtwEventWrite (no-op; GetModuleHandle("ntdll.dll") returns this library)
 * Built off Windows only, by the BuildWin32Stub target of ProxSuitePRO.csproj.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/prctl.h>
#include <unistd.h>

typedef int BOOL;

/* ---- console ---- */

/* The shell's console is already stdout, so there is nothing to attach to. */
BOOL AttachConsole(int pid) { (void)pid; return 0; }

/* STD_INPUT_HANDLE -10, STD_OUTPUT_HANDLE -11, STD_ERROR_HANDLE -12 -> file descriptors 0, 1, 2. */
intptr_t GetStdHandle(int n) { return (n <= -10 && n >= -12) ? -10 - n : -1; }

/* ---- processes and memory ---- */

typedef struct { int dir, mem; } proc_handle;

/* A handle to /proc/<pid>; NULL when the process is gone or its memory is unreadable. */
void *OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    (void)access; (void)inherit;
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", pid);
    int dir = open(path, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (dir < 0) return NULL;
    int mem = openat(dir, "mem", O_RDONLY | O_CLOEXEC);
    if (mem < 0) { close(dir); return NULL; }
    proc_handle *h = malloc(sizeof *h);
    h->dir = dir; h->mem = mem;
    return h;
}

BOOL CloseHandle(proc_handle *h)
{
    if (!h) return 0;
    close(h->mem); close(h->dir); free(h);
    return 1;
}

typedef struct {
    uint64_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect, pad0;
    uint64_t RegionSize;
    uint32_t State, Protect, Type, pad1;
} MEMORY_BASIC_INFORMATION;

/* The mapping of /proc/<pid>/maps that holds addr, or the free gap up to the next one; 0 past the last. */
int VirtualQueryEx(proc_handle *h, uint64_t addr, MEMORY_BASIC_INFORMATION *mbi, uint32_t len)
{
    if (!h || len < sizeof *mbi) return 0;
    int fd = openat(h->dir, "maps", O_RDONLY | O_CLOEXEC);
    FILE *f = fd < 0 ? NULL : fdopen(fd, "r");
    if (!f) { if (fd >= 0) close(fd); return 0; }
    char line[PATH_MAX + 128], perms[8];
    uint64_t start, end;
    int found = 0, off;
    memset(mbi, 0, sizeof *mbi);
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%lx-%lx %7s %*x %*x:%*x %*u %n", &start, &end, perms, &off) < 3 || end <= addr) continue;
        found = 1;
        if (addr < start) {           /* MEM_FREE gap before this mapping, PAGE_NOACCESS */
            mbi->BaseAddress = addr & ~0xfffUL;
            mbi->RegionSize = start - mbi->BaseAddress;
            mbi->State = 0x10000; mbi->Protect = 0x01;
            break;
        }
        int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
        const char *name = line + off;
        mbi->BaseAddress = mbi->AllocationBase = start;
        mbi->RegionSize = end - start;
        mbi->State = 0x1000;          /* MEM_COMMIT */
        mbi->Protect = mbi->AllocationProtect = x ? (w ? 0x40 : r ? 0x20 : 0x10) : (w ? 0x04 : r ? 0x02 : 0x01);
        /* Anonymous memory, heap and stacks are MEM_PRIVATE; files and the kernel's own images
           ([vdso], [vvar], [vsyscall]) are MEM_IMAGE. */
        int priv = *name == '\n' || *name == 0 || !strncmp(name, "[heap]", 6) ||
                   !strncmp(name, "[stack", 6) || !strncmp(name, "[anon", 5);
        mbi->Type = priv ? 0x20000 : 0x1000000;
        break;
    }
    fclose(f);
    return found ? (int)sizeof *mbi : 0;
}

/* pread of /proc/<pid>/mem; TRUE only when the whole range was read. */
BOOL ReadProcessMemory(proc_handle *h, uint64_t base, void *buf, int size, int *read)
{
    int got = 0;
    while (h && got < size) {
        ssize_t n = pread(h->mem, (char *)buf + got, size - got, (off_t)(base + got));
        if (n <= 0) break;
        got += n;
    }
    if (read) *read = got;
    return h && got == size;
}

/* ntdll's ETW writer: there is no ETW here, so every event is accepted and dropped. */
uint32_t EtwEventWrite(uint64_t reg, const void *desc, uint32_t count, void *data)
{
    (void)reg; (void)desc; (void)count; (void)data;
    return 0;
}

/* Only "ntdll.dll" is loaded: it is this library. Other modules are not. */
void *GetModuleHandle(const char *name)
{
    Dl_info info;
    if (!name || (strcasecmp(name, "ntdll.dll") && strcasecmp(name, "ntdll"))) return NULL;
    if (!dladdr((void *)EtwEventWrite, &info)) return NULL;
    return dlopen(info.dli_fname, RTLD_NOW | RTLD_NOLOAD);
}

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }

/* The handle is Mono's pseudo handle for this process, so the current process is checked. */
BOOL CheckRemoteDebuggerPresent(void *process, BOOL *present)
{
    (void)process;
    char line[256];
    int tracer = 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    fclose(f);
    if (present) *present = tracer != 0;
    return 1;
}

/* advapi32: the Linux counterpart of denying access to this process is making it non-dumpable
   (no ptrace attach or /proc/<pid>/mem access by other users' processes). */
BOOL SetKernelObjectSecurity(void *handle, int info, const void *sd)
{
    (void)handle; (void)info; (void)sd;
    return prctl(PR_SET_DUMPABLE, 0, 0, 0, 0) == 0;
}

/* Calls found(pid, target, ctx) for every open file descriptor of every process in /proc. */
static void scan_fds(void (*found)(int, const char *, void *), void *ctx)
{
    DIR *proc = opendir("/proc");
    struct dirent *p, *e;
    char path[64], target[PATH_MAX];
    if (!proc) return;
    while ((p = readdir(proc))) {
        int pid = atoi(p->d_name);
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        DIR *fds = opendir(path);
        if (!fds) continue;
        while ((e = readdir(fds))) {
            if (e->d_name[0] == '.') continue;
            ssize_t n = readlinkat(dirfd(fds), e->d_name, target, sizeof target - 1);
            if (n <= 0) continue;
            target[n] = 0;
            found(pid, target, ctx);
        }
        closedir(fds);
    }
    closedir(proc);
}

/* ---- iphlpapi ---- */

typedef struct {
    uint32_t state, localAddr;
    uint8_t localPort[4];
    uint32_t remoteAddr;
    uint8_t remotePort[4];
    int32_t owningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct { MIB_TCPROW_OWNER_PID *rows; unsigned long *inodes; int n; } tcp_rows;

static void tcp_owner(int pid, const char *target, void *ctx)
{
    tcp_rows *t = ctx;
    unsigned long inode;
    if (sscanf(target, "socket:[%lu]", &inode) != 1) return;
    for (int i = 0; i < t->n; i++)
        if (t->inodes[i] == inode && !t->rows[i].owningPid) t->rows[i].owningPid = pid;
}

static uint64_t tcp_key(const MIB_TCPROW_OWNER_PID *r)
{
    return (uint64_t)__builtin_bswap32(r->localAddr) << 16 | r->localPort[0] << 8 | r->localPort[1];
}

static int tcp_cmp(const void *a, const void *b)
{
    uint64_t x = tcp_key(a), y = tcp_key(b);
    return x < y ? -1 : x > y;
}

/* /proc/net/tcp as a MIB_TCPTABLE_OWNER_PID: a u32 row count, then the rows. */
uint32_t GetExtendedTcpTable(void *table, int *size, BOOL sort, int af, int cls, uint32_t reserved)
{
    /* Linux tcp_states.h order (1 ESTABLISHED .. 11 CLOSING) -> MIB_TCP_STATE */
    static const uint32_t states[12] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    (void)reserved;
    if (af != 2 || cls != 5 || !size) return 87; /* ERROR_INVALID_PARAMETER */
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return 50;                           /* ERROR_NOT_SUPPORTED */
    tcp_rows t = { NULL, NULL, 0 };
    char line[512];
    unsigned la, lp, ra, rp, st;
    unsigned long inode;
    int cap = 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*s %*s %*s %*u %*u %lu", &la, &lp, &ra, &rp, &st, &inode) != 6) continue;
        if (t.n == cap) {
            cap = cap ? cap * 2 : 64;
            t.rows = realloc(t.rows, cap * sizeof *t.rows);
            t.inodes = realloc(t.inodes, cap * sizeof *t.inodes);
        }
        /* The kernel prints the addresses as the u32 read in host order, so they are already
           in network byte order in memory; ports are host numbers, stored big-endian. */
        MIB_TCPROW_OWNER_PID *r = &t.rows[t.n];
        memset(r, 0, sizeof *r);
        r->state = st < 12 ? states[st] : 0;
        r->localAddr = la; r->remoteAddr = ra;
        r->localPort[0] = lp >> 8; r->localPort[1] = lp;
        r->remotePort[0] = rp >> 8; r->remotePort[1] = rp;
        t.inodes[t.n++] = inode;
    }
    fclose(f);
    if (t.n) scan_fds(tcp_owner, &t);
    if (sort) qsort(t.rows, t.n, sizeof *t.rows, tcp_cmp);
    int need = 4 + t.n * (int)sizeof(MIB_TCPROW_OWNER_PID);
    uint32_t rc = 122;                           /* ERROR_INSUFFICIENT_BUFFER */
    if (table && *size >= need) {
        *(uint32_t *)table = t.n;
        memcpy((char *)table + 4, t.rows, t.n * sizeof *t.rows);
        rc = 0;
    }
    *size = need;
    free(t.rows); free(t.inodes);
    return rc;
}

/* ---- rstrtmgr (strings are UTF-16) ---- */

typedef struct rm_session { uint32_t id; int n; char **files; struct rm_session *next; } rm_session;
static rm_session *rm_sessions;
static uint32_t rm_next_id = 1;
static pthread_mutex_t rm_lock = PTHREAD_MUTEX_INITIALIZER;

static rm_session *rm_find(uint32_t id)
{
    rm_session *s = rm_sessions;
    while (s && s->id != id) s = s->next;
    return s;
}

/* UTF-16 -> UTF-8, resolved to the canonical path when it exists. */
static char *utf16_path(const uint16_t *w)
{
    size_t len = 0, o = 0;
    while (w[len]) len++;
    char *s = malloc(len * 3 + 1), *real;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    if ((real = realpath(s, NULL))) { free(s); return real; }
    return s;
}

int RmStartSession(uint32_t *handle, int flags, uint16_t *key)
{
    (void)flags; (void)key;
    rm_session *s = calloc(1, sizeof *s);
    pthread_mutex_lock(&rm_lock);
    s->id = rm_next_id++;
    s->next = rm_sessions;
    rm_sessions = s;
    pthread_mutex_unlock(&rm_lock);
    *handle = s->id;
    return 0;
}

int RmRegisterResources(uint32_t id, uint32_t nFiles, uint16_t **files, uint32_t nApps, void *apps,
                        uint32_t nServices, uint16_t **services)
{
    (void)nApps; (void)apps; (void)nServices; (void)services;
    int rc = 6;                                  /* ERROR_INVALID_HANDLE */
    pthread_mutex_lock(&rm_lock);
    rm_session *s = rm_find(id);
    if (s) {
        s->files = realloc(s->files, (s->n + nFiles) * sizeof *s->files);
        for (uint32_t i = 0; i < nFiles; i++) s->files[s->n++] = utf16_path(files[i]);
        rc = 0;
    }
    pthread_mutex_unlock(&rm_lock);
    return rc;
}

typedef struct {                                 /* RM_PROCESS_INFO, 668 bytes */
    int32_t dwProcessId;
    uint32_t startLow, startHigh;
    uint16_t strAppName[256], strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus, TSSessionId;
    BOOL bRestartable;
} RM_PROCESS_INFO;

typedef struct { rm_session *s; int *pids, n; } rm_holders;

static void rm_holder(int pid, const char *target, void *ctx)
{
    rm_holders *h = ctx;
    for (int i = 0; i < h->n; i++) if (h->pids[i] == pid) return;
    for (int i = 0; i < h->s->n; i++)
        if (!strcmp(h->s->files[i], target)) {
            h->pids = realloc(h->pids, (h->n + 1) * sizeof *h->pids);
            h->pids[h->n++] = pid;
            return;
        }
}

/* The processes holding a registered file open; 234 (ERROR_MORE_DATA) with the count when the
   array is missing or too small. */
int RmGetList(uint32_t id, uint32_t *needed, uint32_t *count, RM_PROCESS_INFO *apps, uint32_t *reasons)
{
    rm_holders h = { NULL, NULL, 0 };
    pthread_mutex_lock(&rm_lock);
    h.s = rm_find(id);
    if (h.s) scan_fds(rm_holder, &h);
    pthread_mutex_unlock(&rm_lock);
    if (!h.s) return 6;
    if (reasons) *reasons = 0;
    *needed = h.n;
    int rc = 0;
    if (h.n && (!apps || *count < (uint32_t)h.n)) rc = 234;
    else {
        for (int i = 0; i < h.n; i++) {
            memset(&apps[i], 0, sizeof *apps);
            apps[i].dwProcessId = h.pids[i];
        }
        *count = h.n;
    }
    free(h.pids);
    return rc;
}

int RmEndSession(uint32_t id)
{
    pthread_mutex_lock(&rm_lock);
    rm_session **p = &rm_sessions;
    while (*p && (*p)->id != id) p = &(*p)->next;
    rm_session *s = *p;
    if (s) {
        *p = s->next;
        for (int i = 0; i < s->n; i++) free(s->files[i]);
        free(s->files);
        free(s);
    }
    pthread_mutex_unlock(&rm_lock);
    return s ? 0 : 6;
}

/* ---- dnsapi ---- */

typedef struct dns_entry {
    struct dns_entry *pNext;
    uint16_t *pszName;
    uint16_t wType, wDataLength;
    uint32_t dwFlags;
} dns_entry;

/* This host keeps no DNS client cache: the entries are the host names in the file named by
   DNS_CACHE_FILE, one a line, as A records. None (TRUE with an empty list) when it is unset. */
BOOL DnsGetCacheDataTable(dns_entry **list)
{
    const char *file = getenv("DNS_CACHE_FILE");
    dns_entry **tail = list;
    char line[1024];
    *list = NULL;
    if (!file) return 1;
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        size_t n = strcspn(line, " \t\r\n");
        if (!n) continue;
        dns_entry *e = calloc(1, sizeof *e);
        e->pszName = calloc(n + 1, sizeof *e->pszName);
        for (size_t i = 0; i < n; i++) e->pszName[i] = (unsigned char)line[i];
        e->wType = 1;
        *tail = e;
        tail = &e->pNext;
    }
    fclose(f);
    return 1;
}
