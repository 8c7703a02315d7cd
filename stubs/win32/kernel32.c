/* Stand-in for the three job-object calls ChildJob makes in kernel32.dll. Loaded with LD_PRELOAD
   because Mono maps kernel32.dll to its own process. Linux has no job objects: the handle is a
   token and Tunnel.Dispose ends frpc itself. */
#include <stdint.h>

void *CreateJobObjectW(void *attributes, const uint16_t *name) { (void)attributes; (void)name; return (void *)(intptr_t)0x4a0b; }
void *CreateJobObject(void *attributes, const uint16_t *name) { return CreateJobObjectW(attributes, name); }
int SetInformationJobObject(void *job, int type, void *info, uint32_t length) { (void)type; (void)info; return job != 0 && length > 0; }
int AssignProcessToJobObject(void *job, void *process) { return job != 0 && process != 0; }
