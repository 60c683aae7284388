/*
 * Declares bindings to the native functions of two discovery libraries, one per bitness, which
 * differ only in the library file name. SPS forwards each call to the x64 or x86 binding according
 * to Utils.is64Bit. SPSInfo.Read calls Initialize, then GetFwVersion, then Deinitialize, and
 * copies both returned version blocks into SPSFwVersions only when the version read succeeds.
 */
using System;
using DiscoveryTool.DataAccess.MeData;

namespace DiscoveryTool.DataAccess
{
    class SPSDiscovery_x86
    {
        /// <summary>
        /// The library is loaded on the first call; if the file is absent, DllNotFoundException is
        /// thrown at that call, and a file built for the wrong bitness raises
        /// BadImageFormatException.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_Initialize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_Initialize();

        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_Deinitialize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_Deinitialize();

        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_GetFwStatus", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_GetFwStatus(UIntPtr fwSts1, UIntPtr fwSts2);

        /// <summary>
        /// Both structs are passed by reference, so the native side writes straight into the
        /// caller's values.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_GetFwVersion", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);
    }

    class SPSDiscovery_x64
    {
        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_Initialize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_Initialize();

        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_Deinitialize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_Deinitialize();

        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_GetFwStatus", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_GetFwStatus(UIntPtr fwSts1, UIntPtr fwSts2);

        [System.Runtime.InteropServices.DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_GetFwVersion", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean SPS_GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);
    }

    /// <summary>
    /// Each method re-checks Utils.is64Bit, so the same choice must hold for every call in a
    /// session.
    /// </summary>
    class SPS
    {
        public static Boolean Initialize()
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_Initialize();
            }
            return SPSDiscovery_x86.SPS_Initialize();
        }

        public static Boolean Deinitialize()
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_Deinitialize();
            }
            return SPSDiscovery_x86.SPS_Deinitialize();
        }

        public static Boolean GetFwStatus(UIntPtr fwSts1, UIntPtr fwSts2)
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_GetFwStatus(fwSts1, fwSts2);
            }
            return SPSDiscovery_x86.SPS_GetFwStatus(fwSts1, fwSts2);
        }

        public static Boolean GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr)
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_GetFwVersion(ref rcv, ref opr);
            }
            return SPSDiscovery_x86.SPS_GetFwVersion(ref rcv, ref opr);
        }
    }

    public class SPSInfo
    {
        /// <summary>
        /// Left as an empty Versions unless a read succeeds.
        /// </summary>
        public Versions SPSFwVersions { get; private set; }
        public SPSInfo()
        {
            SPSFwVersions = new Versions();
        }

        /// <summary>
        /// Returns false when initialization fails, in which case Deinitialize is not called;
        /// otherwise it returns the version-read result. Any exception, including a missing
        /// library, becomes false, so it does not reach MeDriverData's DllNotFoundException
        /// handler.
        /// </summary>
        public Boolean Read()
        {
            try
            {
                // Initialize SPS
                if (SPS.Initialize() == false)
                {
                    return false;
                }

                // Default-initialized structs for the native side to fill.
                MkhiHeci.FW_VERSION_BLOCK rcv = new MkhiHeci.FW_VERSION_BLOCK();
                MkhiHeci.FW_VERSION_BLOCK opr = new MkhiHeci.FW_VERSION_BLOCK();

                Boolean result = SPS.GetFwVersion(ref rcv, ref opr);
                if (result == true)
                {
                    SPSFwVersions.SetRecovery(rcv);
                    SPSFwVersions.SetOperational(opr);
                }

                // Deinitialize SPS
                SPS.Deinitialize();
                return result;
            }
            catch (Exception)
            {
                return false;
            }
		}
    }
}
