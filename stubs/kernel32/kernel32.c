/*
 * Stand-in for Windows kernel32's SetDllDirectory, which src/IO/NativeDllDir.cs calls. On Linux
 * there is no kernel32, so this is built into libkernel32.so and Mono's <dllmap> in the exe config
 * sends "kernel32" here. Native libraries are found by the system loader on Linux, so the call
 * changes nothing and reports success (a Win32 BOOL of 1).
 */
int SetDllDirectory(const void *path) { (void)path; return 1; }
int SetDllDirectoryA(const char *path) { (void)path; return 1; }
int SetDllDirectoryW(const void *path) { (void)path; return 1; }
