/*
 * Stand-in for the one kernel32 call that src/dai_lib_wrapper/DAI.cs makes on Windows,
 * GetPrivateProfileString, which reads key=value under [section] from an ini file.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *text)
{
    while (isspace((unsigned char)*text))
        text++;
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = 0;
    return text;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
    char line[4096];
    const char *value = def;
    int inSection = 0;
    FILE *ini = fopen(file, "r");
    while (ini && value == def && fgets(line, sizeof line, ini))
    {
        char *text = trim(line), *equal = strchr(text, '='), *close = strchr(text, ']');
        if (*text == '[' && close)
        {
            *close = 0;
            inSection = strcasecmp(trim(text + 1), section) == 0;
        }
        else if (inSection && equal)
        {
            *equal = 0;
            if (strcasecmp(trim(text), key) == 0)
                value = trim(equal + 1);
        }
    }
    if (ini)
        fclose(ini);
    int length = (int)strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = 0;
    return length;
}
