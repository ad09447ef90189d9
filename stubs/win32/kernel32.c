/* Stands in for Windows' kernel32.dll on Linux: the process snapshot calls (Toolhelp32) answered from
 * /proc, and CloseHandle for the snapshot. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;

typedef struct
{
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

typedef struct { uint32_t pid, ppid; char name[260]; } Process;
typedef struct { uint32_t magic; int count, next; Process *processes; } Snapshot;

#define SNAPSHOT_MAGIC 0x534e4150

/* The executable's name as Windows gives it ("name.exe"): the command's own name, which the kernel
 * cuts at 15 characters, completed from the first word of the command line where that continues it. */
static void read_process(const char *pid, Process *process)
{
    char path[64], comm[64] = "", arg[4096] = "";
    FILE *f;
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    if ((f = fopen(path, "r"))) { if (!fgets(comm, sizeof comm, f)) comm[0] = 0; fclose(f); }
    comm[strcspn(comm, "\n")] = 0;
    snprintf(path, sizeof path, "/proc/%s/cmdline", pid);
    if ((f = fopen(path, "r"))) { size_t n = fread(arg, 1, sizeof arg - 1, f); arg[n] = 0; fclose(f); }
    const char *base = strrchr(arg, '/') ? strrchr(arg, '/') + 1 : arg;
    const char *name = strlen(base) > strlen(comm) && strncmp(base, comm, strlen(comm)) == 0 ? base : comm;
    snprintf(process->name, sizeof process->name, "%.250s.exe", name);

    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    char stat[1024] = "";
    if ((f = fopen(path, "r"))) { if (!fgets(stat, sizeof stat, f)) stat[0] = 0; fclose(f); }
    char *end = strrchr(stat, ')');
    unsigned ppid = 0;
    if (end) sscanf(end + 2, "%*c %u", &ppid);
    process->pid = (uint32_t)atoi(pid);
    process->ppid = ppid;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    DIR *proc = opendir("/proc");
    if (!proc) return (void *)(intptr_t)-1;
    Snapshot *snapshot = calloc(1, sizeof *snapshot);
    int capacity = 256;
    snapshot->magic = SNAPSHOT_MAGIC;
    snapshot->processes = malloc(capacity * sizeof(Process));
    struct dirent *entry;
    while ((entry = readdir(proc)))
    {
        if (!isdigit((unsigned char)entry->d_name[0])) continue;
        if (snapshot->count == capacity) snapshot->processes = realloc(snapshot->processes, (capacity *= 2) * sizeof(Process));
        read_process(entry->d_name, &snapshot->processes[snapshot->count++]);
    }
    closedir(proc);
    return snapshot;
}

static BOOL fill(Snapshot *snapshot, PROCESSENTRY32W *entry)
{
    if (!snapshot || snapshot->magic != SNAPSHOT_MAGIC || snapshot->next >= snapshot->count) return 0;
    Process *p = &snapshot->processes[snapshot->next++];
    entry->cntUsage = 0;
    entry->th32ProcessID = p->pid;
    entry->th32ParentProcessID = p->ppid;
    entry->cntThreads = 1;
    int i = 0;
    for (; p->name[i] && i < 259; i++) entry->szExeFile[i] = (unsigned char)p->name[i];
    entry->szExeFile[i] = 0;
    return 1;
}

BOOL Process32FirstW(Snapshot *snapshot, PROCESSENTRY32W *entry)
{
    if (!snapshot || snapshot->magic != SNAPSHOT_MAGIC) return 0;
    snapshot->next = 0;
    return fill(snapshot, entry);
}

BOOL Process32NextW(Snapshot *snapshot, PROCESSENTRY32W *entry) { return fill(snapshot, entry); }

BOOL CloseHandle(Snapshot *snapshot)
{
    if (!snapshot || (intptr_t)snapshot == -1 || snapshot->magic != SNAPSHOT_MAGIC) return 0;
    snapshot->magic = 0;
    free(snapshot->processes);
    free(snapshot);
    return 1;
}
