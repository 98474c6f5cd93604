/*
 * Stand-in for Windows' kernel32 MoveFileEx, built as libkernel32.so, where Mono looks for kernel32.dll.
 * The names arrive as UTF-16 (CharSet.Unicode) with '\' as separator; the file is moved over an existing
 * one. Returns nonzero when it moved.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static int to_path(const uint16_t *name, char *out, size_t size)
{
    size_t len = 0;
    while (name[len]) len++;
    char *in = (char *)name, *dst = out;
    size_t inleft = len * 2, outleft = size - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t rc = iconv(cd, &in, &inleft, &dst, &outleft);
    iconv_close(cd);
    *dst = '\0';
    for (char *p = out; *p; p++)
        if (*p == '\\') *p = '/';
    return rc != (size_t)-1;
}

int MoveFileExW(const uint16_t *existing, const uint16_t *target, unsigned flags)
{
    char from[4096], to[4096];
    (void)flags;
    return to_path(existing, from, sizeof from) && to_path(target, to, sizeof to) && rename(from, to) == 0;
}
