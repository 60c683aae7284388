/* Stand-in support: reads the description of the simulated Windows machine that the file named
 * by DISCOVERYTOOL_MACHINE holds, for the native HECI and SPS stand-ins. */
#ifndef MACHINE_H
#define MACHINE_H

#include <stddef.h>

typedef struct
{
    unsigned short Minor;
    unsigned short Major;
    unsigned short Build;
    unsigned short Hotfix;
} FW_VERSION_BLOCK;

/* 1 and the value of key, read anew from the description; 0 when there is none. */
int machine_get(const char *key, char *value, size_t size);

/* 1 and the version of key, written Major.Minor.Hotfix.Build; 0 when absent or malformed. */
int machine_version(const char *key, FW_VERSION_BLOCK *block);

#endif
