/* Stand-in, off Windows, for the one Kernel32.dll call made: GetPrivateProfileStringW,
   reading the INI file for real. */
#include <ctype.h>
#include <stdio.h>
#include <strings.h>
#include "utf16.h"

int GetPrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *defaultReturn,
                             wchar16 *value, int size, const wchar16 *path)
{
    char want[2][256], line[4096], name[256], text[4096];
    int inSection = 0, n;
    FILE *f = fopen(to_path(path, line, sizeof line), "r");
    to_utf8(section, want[0], 256);
    to_utf8(key, want[1], 256);
    while (f && fgets(line, sizeof line, f))
    {
        text[0] = 0;
        if (sscanf(line, " [%255[^]]", name) == 1)
            inSection = strcasecmp(name, want[0]) == 0;
        else if (inSection && strchr(line, '=') && sscanf(line, " %255[^= \t] = %4095[^\r\n]", name, text) > 0
                 && strcasecmp(name, want[1]) == 0)
        {
            for (n = strlen(text); n > 0 && isspace((unsigned char)text[n - 1]); )
                text[--n] = 0;
            fclose(f);
            return to_utf16(text, value, size);
        }
    }
    if (f)
        fclose(f);
    for (n = 0; defaultReturn[n] && n < size - 1; n++)
        value[n] = defaultReturn[n];
    value[n] = 0;
    return n;
}
