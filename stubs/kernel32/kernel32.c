/* Stand-in for the four kernel32 functions that the Engine calls, for Mono on Linux.
   Built into libkernel32.so by stubs/setup.sh and loaded with LD_PRELOAD, where Mono finds them.
   Strings are UTF-16 (CharSet.Unicode, the W names); a handle is the process id. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef uint16_t wchar;

uint32_t GetLongPathNameW(const wchar *shortPath, wchar *longPath, uint32_t length) {
    uint32_t n = 0;
    while (shortPath[n]) n++;
    if (n + 1 > length) return n + 1;
    for (uint32_t i = 0; i <= n; i++) longPath[i] = shortPath[i];
    return n;
}

intptr_t OpenProcess(uint32_t access, int inherit, int id) { return id; }

int QueryFullProcessImageNameW(intptr_t process, uint32_t flags, wchar *name, uint32_t *size) {
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)process);
    ssize_t length = readlink(link, target, sizeof target);
    if (length < 0) return 0;
    uint32_t n = 0;
    for (ssize_t i = 0; i < length; n++) {
        uint32_t c = (unsigned char)target[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && i < length) c = c << 6 | (target[i++] & 0x3F);
        if (n + (c > 0xFFFF) + 1 >= *size) return 0;
        if (c > 0xFFFF) { c -= 0x10000; name[n++] = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); }
        name[n] = c;
    }
    name[n] = 0;
    *size = n;
    return 1;
}

int CloseHandle(intptr_t handle) { return 1; }
