/* Shared by the stand-ins: the C# imports pass CharSet.Unicode strings as UTF-16. */
#include <iconv.h>
#include <string.h>

typedef unsigned short wchar16;

static size_t convert(const char *to, const char *from, char *in, size_t inSize, char *out, size_t outSize)
{
    char *end = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &inSize, &end, &outSize);
    iconv_close(cd);
    return end - out;
}

/* UTF-8 to UTF-16, cut to size - 1 units; returns the units written */
static int to_utf16(const char *s, wchar16 *out, int size)
{
    int n = convert("UTF-16LE", "UTF-8", (char *)s, strlen(s), (char *)out, (size - 1) * 2) / 2;
    out[n] = 0;
    return n;
}

/* UTF-16 to UTF-8, cut to size - 1 bytes */
static char *to_utf8(const wchar16 *w, char *out, size_t size)
{
    size_t n = 0;
    while (w[n])
        n++;
    out[convert("UTF-8", "UTF-16LE", (char *)w, n * 2, out, size - 1)] = 0;
    return out;
}

/* a path, with '\' as a folder separator, as on Windows */
static char *to_path(const wchar16 *w, char *out, size_t size)
{
    char *c;
    for (c = to_utf8(w, out, size); (c = strchr(c, '\\')); )
        *c = '/';
    return out;
}
