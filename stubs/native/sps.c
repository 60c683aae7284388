/* Stand-in for the native SPS discovery library (SPSDiscovery_x64.dll / SPSDiscovery_x86.dll):
 * no server firmware is here, so it answers from the machine description (machine.c). Server
 * firmware is present when SPS.FwVersion is described. */
#include <string.h>
#include "machine.h"

int SPS_Initialize(void)
{
    FW_VERSION_BLOCK opr;
    return machine_version("SPS.FwVersion", &opr);
}

int SPS_Deinitialize(void)
{
    return 1;
}

int SPS_GetFwVersion(FW_VERSION_BLOCK *rcv, FW_VERSION_BLOCK *opr)
{
    if (!machine_version("SPS.FwVersion", opr))
        return 0;
    if (!machine_version("SPS.RecoveryVersion", rcv))
        memset(rcv, 0, sizeof *rcv);
    return 1;
}
