/* Stand-in helper for stubs/winspool.c and stubs/user32.c: the Windows APIs they replace take
   UTF-16 strings (CharSet.Unicode), while CUPS and the terminal take UTF-8. glibc's iconv converts. */
#ifndef STUBS_UTF16_H
#define STUBS_UTF16_H

#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Converts len bytes of in; returns a malloc'ed buffer ending in four zero bytes, *outlen its
   length without them. */
static inline char *convert(const char *to, const char *from, const char *in, size_t len, size_t *outlen)
{
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) return NULL;
    size_t cap = len * 4 + 4, left = cap - 4;
    char *out = calloc(1, cap), *dst = out, *src = (char *)in;
    if (out && iconv(cd, &src, &len, &dst, &left) == (size_t)-1) { free(out); out = NULL; }
    iconv_close(cd);
    if (out && outlen) *outlen = (size_t)(dst - out);
    return out;
}

static inline size_t utf16_len(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* UTF-16 (zero-terminated) to UTF-8; NULL stays NULL. */
static inline char *to_utf8(const uint16_t *s)
{
    return s ? convert("UTF-8", "UTF-16LE", (const char *)s, utf16_len(s) * 2, NULL) : NULL;
}

/* UTF-8 to zero-terminated UTF-16; *bytes is its size with the terminator. */
static inline uint16_t *to_utf16(const char *s, size_t *bytes)
{
    uint16_t *w = (uint16_t *)convert("UTF-16LE", "UTF-8", s, strlen(s), bytes);
    if (w) *bytes += 2;
    return w;
}

#endif
