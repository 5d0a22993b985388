/* Stand-in for the Windows user32.dll, built into libuser32.so, the name under which Mono looks
   up "user32.dll". Only MessageBoxW, the one member the agent calls (Program's start-up errors):
   no window is drawn; the caption and text go to stderr as UTF-8 and the answer is IDOK. */
#include <stdio.h>
#include "utf16.h"

#define IDOK 1

int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)hwnd;
    (void)type;
    char *c = to_utf8(caption), *t = to_utf8(text);
    fprintf(stderr, "[%s]\n%s\n", c ? c : "", t ? t : "");
    fflush(stderr);
    free(c);
    free(t);
    return IDOK;
}
