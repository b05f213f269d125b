/* Stand-in for the three kernel32.dll functions that ProcessCPUUtil calls, for Mono on Linux:
 * OpenProcess, GetProcessTimes and CloseHandle, answered from /proc. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    unsigned int low;
    unsigned int high;
} FILETIME;

/* 100 ns intervals from 1601-01-01 to 1970-01-01 */
#define EPOCH_DIFFERENCE 116444736000000000ULL

static void set_filetime(FILETIME *time, unsigned long long value) {
    time->low = (unsigned int)(value & 0xFFFFFFFFULL);
    time->high = (unsigned int)(value >> 32);
}

static FILE *open_stat(int pid) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    return fopen(path, "r");
}

static unsigned long long boot_time(void) {
    char line[256];
    unsigned long long btime = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (f == NULL)
        return 0;
    while (fgets(line, sizeof line, f) != NULL) {
        if (sscanf(line, "btime %llu", &btime) == 1)
            break;
    }
    fclose(f);
    return btime;
}

void *OpenProcess(int desiredAccess, int inheritHandle, int processId) {
    FILE *f = open_stat(processId);
    int *handle;
    if (f == NULL)
        return NULL;
    fclose(f);
    handle = malloc(sizeof *handle);
    if (handle != NULL)
        *handle = processId;
    return handle;
}

int GetProcessTimes(void *process, FILETIME *creation, FILETIME *exit, FILETIME *kernel, FILETIME *user) {
    char buffer[4096];
    char *fields;
    unsigned long long utime, stime, starttime;
    unsigned long long ticksPerSecond = (unsigned long long)sysconf(_SC_CLK_TCK);
    size_t length;
    FILE *f = open_stat(*(int *)process);
    if (f == NULL)
        return 0;
    length = fread(buffer, 1, sizeof buffer - 1, f);
    fclose(f);
    buffer[length] = '\0';
    /* the command name may hold spaces and parentheses: the fields start after the last ')' */
    fields = strrchr(buffer, ')');
    if (fields == NULL || sscanf(fields + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                                 &utime, &stime, &starttime) != 3)
        return 0;
    set_filetime(creation, EPOCH_DIFFERENCE + boot_time() * 10000000ULL + starttime * 10000000ULL / ticksPerSecond);
    set_filetime(exit, 0);
    set_filetime(kernel, stime * 10000000ULL / ticksPerSecond);
    set_filetime(user, utime * 10000000ULL / ticksPerSecond);
    return 1;
}

int CloseHandle(void *handle) {
    free(handle);
    return 1;
}
