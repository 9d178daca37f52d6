/* Stand-in helper for the Windows wide-string (UTF-16, LPWStr) marshalling that the engine
   stand-in (wsdk-antivirus.dll) and the ConsoleSession.dll stand-in share: UTF-16 <-> UTF-8. */
#pragma once
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* UTF-16 (null-terminated) to a new UTF-8 string; a null pointer gives "". */
static inline char *u8(const char16_t *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* UTF-8 into a UTF-16 buffer of n units, always terminated (cut short when it does not fit). */
static inline void u16(const char *s, char16_t *o, size_t n) {
    const unsigned char *p = (const unsigned char *)s;
    size_t k = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (k + (c >= 0x10000 ? 2 : 1) >= n) break;
        if (c >= 0x10000) { c -= 0x10000; o[k++] = 0xD800 | c >> 10; o[k++] = 0xDC00 | (c & 0x3FF); }
        else o[k++] = c;
    }
    if (n) o[k] = 0;
}

/* UTF-8 to a new UTF-16 string. */
static inline char16_t *w16(const char *s) {
    size_t n = strlen(s) + 1;
    char16_t *o = malloc(n * sizeof *o);
    u16(s, o, n);
    return o;
}
