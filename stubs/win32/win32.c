/* Stand-in for the few user32/kernel32 entry points the launcher P/Invokes, so it runs under Mono
 * on Linux (Mono has no user32/kernel32). Launcher.exe.config maps user32.dll and kernel32.dll to
 * this library. Window calls report failure: there are no Win32 windows here. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

/* The same id for the same name in every process, within 0xC000-0xFFFF (FNV-1a of the name). */
int RegisterWindowMessage(const char *name)
{
    uint32_t h = 2166136261u;
    for (const unsigned char *p = (const unsigned char *)name; p && *p; p++)
        h = (h ^ *p) * 16777619u;
    return 0xC000 + (int)(h % 0x4000);
}

int PostMessage(void *hwnd, int msg, void *w, void *l) { return 0; }
intptr_t SendMessage(void *hwnd, int msg, void *w, const void *l) { return 0; }
int FlashWindowEx(void *info) { return 0; }
int ReleaseCapture(void) { return 0; }

/* Milliseconds since boot. */
uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

/* A process "handle" is its pid; 0 when the process is gone. */
intptr_t OpenProcess(uint32_t rights, int inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return access(path, F_OK) == 0 ? (intptr_t)pid : 0;
}

int CloseHandle(intptr_t h) { return 1; }

/* The image path of a process "handle" from OpenProcess, read from /proc, written as UTF-16. */
int QueryFullProcessImageName(intptr_t h, uint32_t flags, uint16_t *out, uint32_t *size)
{
    char link[64], buf[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)h);
    ssize_t n = readlink(link, buf, sizeof buf - 1);
    if (n <= 0 || !out || !size) return 0;
    buf[n] = 0;
    uint32_t w = 0;
    for (const unsigned char *p = (const unsigned char *)buf; *p; ) {
        uint32_t c = *p++;
        if (c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (w + 2 >= *size) return 0;
            c -= 0x10000;
            out[w++] = (uint16_t)(0xD800 + (c >> 10));
            out[w++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            if (w + 1 >= *size) return 0;
            out[w++] = (uint16_t)c;
        }
    }
    out[w] = 0;
    *size = w;
    return 1;
}
