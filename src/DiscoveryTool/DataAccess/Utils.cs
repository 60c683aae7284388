using System;

namespace DiscoveryTool.DataAccess
{
    public class Utils
    {
        /// <summary>
        /// Tests the bitness of this process, not of the OS, so that the native library of the
        /// same width is loaded.
        /// </summary>
        public static bool is64Bit()
        {
            return IntPtr.Size == 8;
        }
    }
}
