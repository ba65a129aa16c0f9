/* Stand-in for the Windows kernel32.dll functions that the engine imports (not Windows itself).
 * Mono maps "kernel32.dll" to the running program; loaded with LD_PRELOAD, these plain
 * definitions answer success so the engine starts under Mono on Linux. Built by stubs/start. */
#include <stdint.h>

int RegisterApplicationRestart(const void *command_line, int flags) { return 0; }            /* S_OK */
void *CreateJobObjectW(void *attributes, const void *name) { return (void *)(intptr_t)1; }     /* a handle */
int SetInformationJobObject(void *job, int info_class, void *info, int length) { return 1; }  /* TRUE */
int AssignProcessToJobObject(void *job, void *process) { return 1; }                          /* TRUE */
