/* Stand-in support: reads the description of the simulated Windows machine that the file named
 * by DISCOVERYTOOL_MACHINE holds: key=value lines, '#' starting a comment. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "machine.h"

static char *trim(char *text)
{
    char *end;
    while (*text == ' ' || *text == '\t')
        text++;
    end = text + strlen(text);
    while (end > text && strchr(" \t\r\n", end[-1]))
        *--end = '\0';
    return text;
}

int machine_get(const char *key, char *value, size_t size)
{
    const char *path = getenv("DISCOVERYTOOL_MACHINE");
    char line[1024];
    int found = 0;
    FILE *file;

    if (path == NULL || (file = fopen(path, "r")) == NULL)
        return 0;
    while (fgets(line, sizeof line, file) != NULL)
    {
        char *separator;
        line[strcspn(line, "#")] = '\0';
        separator = strchr(line, '=');
        if (separator == NULL)
            continue;
        *separator = '\0';
        if (strcmp(trim(line), key) == 0)
        {
            snprintf(value, size, "%s", trim(separator + 1));
            found = 1;
        }
    }
    fclose(file);
    return found;
}

int machine_version(const char *key, FW_VERSION_BLOCK *block)
{
    char value[64];
    FW_VERSION_BLOCK read;

    if (!machine_get(key, value, sizeof value) ||
        sscanf(value, "%hu.%hu.%hu.%hu", &read.Major, &read.Minor, &read.Hotfix, &read.Build) != 4)
        return 0;
    *block = read;
    return 1;
}
