/* Stand-in for the native HECI wrapper (HeciWrapper64.dll / HeciWrapper32.dll): no HECI driver
 * or firmware is here, so it answers from the machine description (machine.c). The driver is
 * present when HECI.Clients is described, and a client when that list names it. */
#include <stdlib.h>
#include <string.h>
#include "machine.h"

static int has_client(const char *clients, const char *name)
{
    char list[256];
    char *client;

    strncpy(list, clients, sizeof list - 1);
    list[sizeof list - 1] = '\0';
    for (client = strtok(list, ", "); client != NULL; client = strtok(NULL, ", "))
    {
        if (strcmp(client, name) == 0)
            return 1;
    }
    return 0;
}

/* 1 and the number that key describes, on a connected client; else 0. */
static int described_number(void *handle, const char *key, unsigned int *number)
{
    char value[32];

    if (handle == NULL || !machine_get(key, value, sizeof value))
        return 0;
    *number = (unsigned int)strtoul(value, NULL, 10);
    return 1;
}

int HECI_Connect(const char *clientName, void **handle)
{
    char clients[256];

    *handle = NULL;
    if (!machine_get("HECI.Clients", clients, sizeof clients))
        return 1;
    if (!has_client(clients, clientName))
        return 2;
    *handle = strdup(clientName);
    return 0;
}

int HECI_GetFwVersion(void *handle, FW_VERSION_BLOCK *rcv, FW_VERSION_BLOCK *opr)
{
    if (handle == NULL || !machine_version("HECI.FwVersion", opr))
        return 0;
    if (!machine_version("HECI.RecoveryVersion", rcv))
        memset(rcv, 0, sizeof *rcv);
    return 1;
}

int HECI_GetSvn(void *handle, unsigned int *svn)
{
    return described_number(handle, "HECI.Svn", svn);
}

int HECI_IsSptLp(void *handle, int *isSptLp)
{
    return described_number(handle, "HECI.SptLp", (unsigned int *)isSptLp);
}

int FWU_GetPlatformType(void *handle, int *platformType)
{
    return handle != NULL && strcmp(handle, "FWU") == 0 &&
           described_number(handle, "HECI.FwuPlatformType", (unsigned int *)platformType);
}

int ICLS_IsReKeySuccessful(void *handle, int *successful)
{
    return handle != NULL && strcmp(handle, "ICLS") == 0 &&
           described_number(handle, "HECI.ReKeySuccessful", (unsigned int *)successful);
}

void HECI_Disconnect(void *handle)
{
    free(handle);
}
