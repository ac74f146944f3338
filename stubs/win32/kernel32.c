/*
 * Stand-in for Windows' kernel32, for running the agent where Windows is not. The tool help
 * snapshot holds no processes and no threads; the thread id and the process exit are this
 * system's own.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/syscall.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

void *CreateToolhelp32Snapshot(unsigned int iFlags, unsigned int iProcessId) { return INVALID_HANDLE_VALUE; }
int Process32First(void *hSnapshot, void *oProcess) { return 0; }
int Process32Next(void *hSnapshot, void *oProcess) { return 0; }
int Thread32First(void *hSnapshot, void *oThread) { return 0; }
int Thread32Next(void *hSnapshot, void *oThread) { return 0; }
int CloseHandle(void *hObject) { return 0; }
int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }
void ExitProcess(unsigned int iExitCode) { exit((int)iExitCode); }
