/*
 * Binds the same native entry points from a 32-bit and a 64-bit library, and the static HECI class
 * forwards each call to the binding that matches the process's width. HeciWrapper opens one client
 * connection in its constructor, keeps the native handle and answers the IFwInfo queries through
 * it. FwuInfo and IclsHeci are created in that constructor and read the same handle through its
 * internal field. Callers construct, query, then Dispose, which disconnects once and zeroes the
 * handle. The connect result is split into a client status (GetStatus) and a driver status
 * (Status).
 */
using System;

namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// Each entry here must keep the same name, signature and Cdecl convention as its twin in
    /// HeciWrapper64, because HECI calls one or the other with the same arguments.
    /// </summary>
    class HeciWrapper32
    {
        /// <summary>
        /// The client name is marshaled with the default ANSI character set, because this DllImport
        /// declares no CharSet.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "HECI_Connect", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern int HECI_Connect(string clientName, out IntPtr handle);

        /// <summary>
        /// Both blocks are passed by ref so the native call can fill the caller's structs; their
        /// sequential layout keeps the four fields in declared order when marshaled.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "HECI_GetFwVersion", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean HECI_GetFwVersion(IntPtr handle, ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);

        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "HECI_GetSvn", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean HECI_GetSvn(IntPtr handle, out uint svn);

        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "HECI_IsSptLp", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean HECI_IsSptLp(IntPtr handle, out int isSptLp);

        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "FWU_GetPlatformType", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean FWU_GetPlatformType(IntPtr handle, out int platformType);

        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "ICLS_IsReKeySuccessful", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean ICLS_IsReKeySuccessful(IntPtr handle, out int successful);

        [System.Runtime.InteropServices.DllImport("HeciWrapper32.dll", EntryPoint = "HECI_Disconnect", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern void HECI_Disconnect(IntPtr handle);
    }

    /// <summary>
    /// A process can load only a native library of its own width, so a 64-bit process must go
    /// through these entries.
    /// </summary>
    class HeciWrapper64
    {
        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "HECI_Connect", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern int HECI_Connect(string clientName, out IntPtr handle);

        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "HECI_GetFwVersion", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean HECI_GetFwVersion(IntPtr handle, ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);

        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "HECI_GetSvn", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean HECI_GetSvn(IntPtr handle, out uint svn);

        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "HECI_IsSptLp", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean HECI_IsSptLp(IntPtr handle, out int isSptLp);

        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "FWU_GetPlatformType", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean FWU_GetPlatformType(IntPtr handle, out int platformType);

        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "ICLS_IsReKeySuccessful", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern Boolean ICLS_IsReKeySuccessful(IntPtr handle, out int successful);

        [System.Runtime.InteropServices.DllImport("HeciWrapper64.dll", EntryPoint = "HECI_Disconnect", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern void HECI_Disconnect(IntPtr handle);
    }

    /// <summary>
    /// Each method tests the width anew and calls one binding. A DllImport library is loaded at its
    /// first call, so the library of the other width is never loaded.
    /// </summary>
    class HECI
    {
        /// <summary>
        /// Returns 0 when connected to the client, 1 when there is no HECI driver, 2 when the
        /// driver is open but has no such client.
        /// </summary>
        public static int Connect(string clientName, out IntPtr handle)
        {
            // The native result is returned as is; the HeciWrapper constructor turns it into a
            // status.
            if (Utils.is64Bit())
            {
                return HeciWrapper64.HECI_Connect(clientName, out handle);
            }
            return HeciWrapper32.HECI_Connect(clientName, out handle);
        }

        public static Boolean GetFwVersion(IntPtr handle, ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr)
        {
            if (Utils.is64Bit())
            {
                return HeciWrapper64.HECI_GetFwVersion(handle, ref rcv, ref opr);
            }
            return HeciWrapper32.HECI_GetFwVersion(handle, ref rcv, ref opr);
        }

        public static Boolean GetSvn(IntPtr handle, out uint svn)
        {
            if (Utils.is64Bit())
            {
                return HeciWrapper64.HECI_GetSvn(handle, out svn);
            }
            return HeciWrapper32.HECI_GetSvn(handle, out svn);
        }

        public static Boolean IsSptLp(IntPtr handle, out int isSptLp)
        {
            if (Utils.is64Bit())
            {
                return HeciWrapper64.HECI_IsSptLp(handle, out isSptLp);
            }
            return HeciWrapper32.HECI_IsSptLp(handle, out isSptLp);
        }

        public static Boolean GetPlatformType(IntPtr handle, out int platformType)
        {
            if (Utils.is64Bit())
            {
                return HeciWrapper64.FWU_GetPlatformType(handle, out platformType);
            }
            return HeciWrapper32.FWU_GetPlatformType(handle, out platformType);
        }

        public static Boolean IsReKeySuccessful(IntPtr handle, out int successful)
        {
            if (Utils.is64Bit())
            {
                return HeciWrapper64.ICLS_IsReKeySuccessful(handle, out successful);
            }
            return HeciWrapper32.ICLS_IsReKeySuccessful(handle, out successful);
        }

        public static void Disconnect(IntPtr handle)
        {
            if (Utils.is64Bit())
            {
                HeciWrapper64.HECI_Disconnect(handle);
                // Without this return, the 32-bit entry would also be called after the 64-bit one.
                return;
            }
            HeciWrapper32.HECI_Disconnect(handle);
        }
    }

    /// <summary>
    /// One connection to a firmware client. A missing native library surfaces from the
    /// constructor as DllNotFoundException.
    /// </summary>
    public class HeciWrapper : IFwInfo, IDisposable
    {
        /// <summary>
        /// Internal so that FwuInfo and IclsHeci query on this connection. They read it at each
        /// call, so after Dispose they see IntPtr.Zero.
        /// </summary>
        internal IntPtr handle;
        /// <summary>
        /// The result of connecting to the named client, returned by GetStatus; Status keeps only
        /// the driver part of it.
        /// </summary>
        private HeciStatus clientStatus;

        /// <summary>
        /// The driver's state: DRIVER_OPENED_SUCCESSFULLY even when the client is not found.
        /// </summary>
        public HeciStatus Status { get; private set; }
        public FwuInfo FwuInfo { get; private set; }
        public IclsHeci IclsHeci { get; private set; }

        public HeciWrapper(string clientName)
        {
            // Any result other than 0 or 1, negative ones included, is taken as a missing client:
            // a result of 2 gives CLIENT_NOT_FOUND here and DRIVER_OPENED_SUCCESSFULLY for Status.
            switch (HECI.Connect(clientName, out handle))
            {
                case 0:
                    clientStatus = HeciStatus.SUCCESS;
                    break;
                case 1:
                    clientStatus = HeciStatus.NoDriver;
                    break;
                default:
                    clientStatus = HeciStatus.CLIENT_NOT_FOUND;
                    break;
            }
            Status = (clientStatus == HeciStatus.NoDriver) ? HeciStatus.NoDriver : HeciStatus.DRIVER_OPENED_SUCCESSFULLY;
            // The helpers are created whatever the status, so they exist even when no driver was
            // found.
            FwuInfo = new FwuInfo(this);
            IclsHeci = new IclsHeci(this);
        }

        public HeciStatus GetStatus()
        {
            return clientStatus;
        }

        /// <summary>
        /// Null when the query fails. The recovery version is kept only when the firmware reports
        /// a non-zero one, which only server firmware does.
        /// </summary>
        public Versions GetVersions()
        {
            // Both blocks start zeroed, so any field the call leaves unset reads 0 in the recovery
            // check below.
            MkhiHeci.FW_VERSION_BLOCK rcv = new MkhiHeci.FW_VERSION_BLOCK();
            MkhiHeci.FW_VERSION_BLOCK opr = new MkhiHeci.FW_VERSION_BLOCK();
            if (HECI.GetFwVersion(handle, ref rcv, ref opr) == false)
            {
                return null;
            }

            var versions = new Versions();
            versions.SetOperational(opr);
            if ((rcv.Major | rcv.Minor | rcv.Build | rcv.Hotfix) != 0)
            {
                versions.SetRecovery(rcv);
            }
            return versions;
        }

        /// <summary>
        /// 0 when the query fails.
        /// </summary>
        public uint GetSvn()
        {
            uint svn;
            // A failed query and a reported SVN of 0 give the same result.
            return HECI.GetSvn(handle, out svn) ? svn : 0;
        }

        public bool IsSptLp()
        {
            int isSptLp;
            // The && skips the value when the call fails; any non-zero value counts as true.
            return HECI.IsSptLp(handle, out isSptLp) && isSptLp != 0;
        }

        public void Dispose()
        {
            // A second Dispose finds IntPtr.Zero and does nothing.
            if (handle != IntPtr.Zero)
            {
                HECI.Disconnect(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
