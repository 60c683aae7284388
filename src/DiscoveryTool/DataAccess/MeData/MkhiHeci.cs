using System.Runtime.InteropServices;

namespace DiscoveryTool.DataAccess.MeData
{
    public class MkhiHeci
    {
        /// <summary>
        /// The firmware version in the order the MKHI client reports its fields. As a Version it
        /// reads Major.Minor.Hotfix.Build.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FW_VERSION_BLOCK
        {
            public ushort Minor;
            public ushort Major;
            public ushort Build;
            public ushort Hotfix;
        }
    }
}
