/* Stand-in for Windows' shlwapi.dll on Linux: only StrCmpLogicalW, which Album.Open sorts with.
   Compares two UTF-16 strings, letters case-insensitively and runs of digits by their value,
   so "img2" comes before "img10". Built by tests/run as libshlwapi.dll.so, a name Mono tries
   for a DllImport of "shlwapi.dll". */
#include <stdint.h>
#include <wctype.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            const uint16_t *x = a, *y = b;
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *s = a, *t = b;
            while (digit(*a)) a++;
            while (digit(*b)) b++;
            /* With leading zeros gone, the longer run is the larger number. */
            if (a - s != b - t) return a - s < b - t ? -1 : 1;
            for (; s < a; s++, t++)
                if (*s != *t) return *s < *t ? -1 : 1;
            /* Equal values: the run with fewer leading zeros comes first. */
            if (s - x != t - y) return s - x < t - y ? -1 : 1;
            continue;
        }
        wint_t l = towlower(*a), r = towlower(*b);
        if (l != r) return l < r ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
