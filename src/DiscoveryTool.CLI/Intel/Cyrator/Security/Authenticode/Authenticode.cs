/*
 * Checks a file's Authenticode signature in two steps. WinVerifyTrust with the generic verify
 * action validates the signature. Then the certificate taken from the signed file must have a hash
 * in a fixed list. AuthenticateDLL returns true only when both pass. VerifyFileTrust builds the
 * native structures in unmanaged memory and frees the action and data blocks in finally.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Cyrator.Security.Authenticode
{
    public class Authenticode
    {
        /// <summary>
        /// Compared without regard to case against the hex hash string of the file's signing
        /// certificate.
        /// </summary>
        public static readonly string[] IntelHash = new[] {
            "01A2CF108A599D56093E5CA645525FF186C95BF3"  ,// Root CA CS Production - lower 96bits
            "5614077f884f5230aff20ef415a9158e90f18ff9"  ,// Root CA CS Production
            "c442d3bdf3d1bf5173cdb1b0ec361ea7d684c6bd"   // Documentation Signing Key
        };
 
        /// <summary>
        /// Values passed as-is to WinVerifyTrust, so they must match the native flag values.
        /// </summary>
        private const uint WTD_REVOCATION_CHECK_END_CERT = 0x0000_0020;
        
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x0000_1000;
        
        private const uint WTD_STATEACTION_IGNORE = 0x0000_0000;
        
        /// <summary>
        /// No UI will be used
        /// </summary>
        private const uint WTD_UI_NONE = 0x0000_0002;
        
        private const uint WTD_UICONTEXT_EXECUTE = 0x0000_0000;
        
        /// <summary>
        /// Use pFile
        /// </summary>
        private const uint WTD_CHOICE_FILE = 0x0000_0001;
        
        /// <summary>
        /// No revocation checking.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0x0000_0000;

        /// <summary>
        /// Action identifier for the generic Authenticode verification policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00aac56b-cd44-11d0-8cc2-00c04fc295ee}");

        /// <summary>
        /// Field order and types must match the native layout, because StructureToPtr copies this
        /// struct into unmanaged memory.
        /// </summary>
        private struct WINTRUST_FILE_INFO : IDisposable
        {
            public UInt32 CbStruct;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string PcwszFilePath;
            public IntPtr HFile;
            public IntPtr PgKnownSubject;

            public void Dispose()
            {
                if (IntPtr.Zero != PgKnownSubject)
                {
                    Marshal.DestroyStructure(PgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(PgKnownSubject);
                }
            }
        }

        /// <summary>
        /// Copied into unmanaged memory by StructureToPtr. PFile points at a separately allocated
        /// WINTRUST_FILE_INFO.
        /// </summary>
        private struct WINTRUST_DATA : IDisposable
        {
            public UInt32 CbStruct;

            public IntPtr PPolicyCallbackData;
            public IntPtr PSipClientData;

            public UInt32 DwUiChoice;
            public UInt32 FdwRevocationChecks;
            public UInt32 DwUnionChoice;

            //input, union member ptr
            public IntPtr PFile;
            public UInt32 DwStateAction;
            public IntPtr HWvtStateData;
            public IntPtr PwszUrlReference;
            public UInt32 DwProvFlags;
            public UInt32 DwUiContext;

            public void Dispose()
            {
                if (WTD_CHOICE_FILE != DwUnionChoice)
                    return;

                var wintrustFileInfo = default(WINTRUST_FILE_INFO);
                Marshal.PtrToStructure(PFile, wintrustFileInfo);
                wintrustFileInfo.Dispose();
                Marshal.DestroyStructure(PFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(PFile);
            }
        }

        private static class NativeMethods
        {
            [DllImport("wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern uint WinVerifyTrust(
                IntPtr hWnd,
                IntPtr pgActionID,
                IntPtr pWVTData
            );
        }

        public static bool AuthenticateDLL(string dllPath)
        {
            // Short-circuit: the certificate hash is checked only after WinVerifyTrust succeeds.
            return VerifyFileTrust(dllPath) && VerifyFileSignatureRootHash(dllPath, IntelHash);
        }

        public static bool VerifyFileTrust(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }

            // Environment variables are expanded, e.g. %TEMP% in a path.
            var expandedFileName = Environment.ExpandEnvironmentVariables(fileName);
            IntPtr actionId = IntPtr.Zero;
            IntPtr data = IntPtr.Zero;

            try
            {
                actionId = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));

                var fileInfo = new WINTRUST_FILE_INFO
                {
                    PcwszFilePath = expandedFileName,
                    PgKnownSubject = IntPtr.Zero,
                    HFile = IntPtr.Zero,
                    CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))
                };

                var trustData = new WINTRUST_DATA
                {
                    CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    DwProvFlags = WTD_REVOCATION_CHECK_END_CERT | WTD_CACHE_ONLY_URL_RETRIEVAL,
                    DwStateAction = WTD_STATEACTION_IGNORE,
                    DwUiChoice = WTD_UI_NONE,
                    DwUiContext = WTD_UICONTEXT_EXECUTE,
                    DwUnionChoice = WTD_CHOICE_FILE,
                    FdwRevocationChecks = WTD_REVOKE_NONE,
                    HWvtStateData = IntPtr.Zero,
                    PFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))),
                    PPolicyCallbackData = IntPtr.Zero,
                    PSipClientData = IntPtr.Zero,
                    PwszUrlReference = IntPtr.Zero,
                };

                Marshal.StructureToPtr(fileInfo, trustData.PFile, false);
                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, actionId, true);
                Marshal.StructureToPtr(trustData, data, true);

                // Null window handle and no UI. A result of 0 means the signature is trusted, and
                // any other value gives false.
                var result = NativeMethods.WinVerifyTrust(IntPtr.Zero, actionId, data);

                return 0 == result;
            }
            catch (Exception exception)
            {
                // Any exception, such as a marshaling failure, gives false instead of propagating.
                Debug.WriteLine(exception);
                return false;
            }
            finally
            {
                if (IntPtr.Zero != actionId)
                    Marshal.FreeHGlobal(actionId);
                if (IntPtr.Zero != data)
                    Marshal.FreeHGlobal(data);
            }
        }

        public static bool VerifyFileSignatureRootHash(string fileName, string[] hashes)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }

            // Reads the signer certificate embedded in the file. An exception thrown here is not
            // caught in this method.
            var x509Certificate = X509Certificate.CreateFromSignedFile(Environment.ExpandEnvironmentVariables(fileName));
            var certHashString = x509Certificate.GetCertHashString();
            
            // The comparison ignores case, so upper- and lower-case list entries both match.
            return Array.Exists(hashes, valid => String.Equals(valid, certHashString, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
