/* Stand-in for the two kernel32 calls of the provider's reader gate, built by gcc as
 * kernel32.dll.so beside WPAP.Provider.exe: OpenProcess answers the process id as its handle
 * (0 when there is no such process) and QueryFullProcessImageNameW reads /proc/<pid>/exe,
 * written as UTF-16 as the Unicode import expects. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

intptr_t OpenProcess(uint32_t rights, int inherit, int32_t pid)
{
    char path[64];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? pid : 0;
}

int QueryFullProcessImageNameW(intptr_t process, uint32_t flags, uint16_t *name, int32_t *size)
{
    char link[64], image[4096];
    int32_t length = 0;
    (void)flags;
    snprintf(link, sizeof link, "/proc/%ld/exe", (long)process);
    ssize_t read = readlink(link, image, sizeof image);
    if (read <= 0) return 0;
    for (ssize_t i = 0; i < read; length++) {
        unsigned char c = (unsigned char)image[i];
        uint32_t code = c < 0x80 ? c : c < 0xE0 ? c & 0x1F : c < 0xF0 ? c & 0x0F : c & 0x07;
        int more = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        for (i++; more > 0 && i < read; more--, i++) code = code << 6 | ((unsigned char)image[i] & 0x3F);
        if (code > 0xFFFF) {
            if (length + 2 >= *size) return 0;
            code -= 0x10000;
            name[length++] = (uint16_t)(0xD800 | code >> 10);
            code = 0xDC00 | (code & 0x3FF);
        }
        if (length + 1 >= *size) return 0;
        name[length] = (uint16_t)code;
    }
    name[length] = 0;
    *size = length;
    return 1;
}
