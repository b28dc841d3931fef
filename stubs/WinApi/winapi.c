/*
 * Stand-in for the few Windows API calls (kernel32, user32) that DNSSPServer makes, for machines
 * without Windows. The build compiles it into the library names Mono probes for each DllImport.
 * There is no console to allocate and no window message queue, so those calls do nothing.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

int AllocConsole(void) { return 1; }

int FreeConsole(void) { return 1; }

/* A monotonic count in nanoseconds. */
int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The message queue is always empty. */
int PeekMessage(void *msg, void *window, uint32_t filter_min, uint32_t filter_max, uint32_t remove)
{
    return 0;
}

int TranslateMessage(const void *msg) { return 0; }

intptr_t DispatchMessage(const void *msg) { return 0; }
