/* Stand-in for user32.dll's SetWindowDisplayAffinity under Mono, which has no user32.
 * Each call is logged as "user32: SetWindowDisplayAffinity <handle> 0x<affinity> -> ok|refused"
 * to the file named by STUB_LOG, or to standard error. USER32_STUB_REFUSE=0x11 (any affinity,
 * in hex) makes calls with that affinity fail, as on a Windows build that lacks the flag. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

int SetWindowDisplayAffinity(intptr_t hwnd, uint32_t affinity)
{
    const char *refuse = getenv("USER32_STUB_REFUSE"), *path = getenv("STUB_LOG");
    int ok = !(refuse && strtoul(refuse, NULL, 16) == affinity);
    FILE *log = path && *path ? fopen(path, "a") : stderr;
    if (log) {
        fprintf(log, "user32: SetWindowDisplayAffinity %ld 0x%x -> %s\n", (long)hwnd, affinity, ok ? "ok" : "refused");
        if (log != stderr) fclose(log);
    }
    return ok;
}
