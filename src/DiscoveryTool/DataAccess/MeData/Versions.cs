using System;

namespace DiscoveryTool.DataAccess.MeData
{
    public class Versions
    {
        /// <summary>
        /// 0.0.0.0 until a version is read, which the risk rules rate as unknown.
        /// </summary>
        public Version OperationalFwVersion { get; set; } = new Version(0, 0, 0, 0);
        /// <summary>
        /// Null until set: only server firmware reports a recovery version.
        /// </summary>
        public Version RecoveryFwVersion { get; set; }

        public Boolean IsSps
        {
            get { return RecoveryFwVersion != null; }
        }

        public void SetOperational(MkhiHeci.FW_VERSION_BLOCK block)
        {
            OperationalFwVersion = ToVersion(block);
        }

        public void SetRecovery(MkhiHeci.FW_VERSION_BLOCK block)
        {
            RecoveryFwVersion = ToVersion(block);
        }

        /// <summary>
        /// The operational version first, then the recovery version when one is held.
        /// </summary>
        public Version[] GetAllVersions()
        {
            if (IsSps)
            {
                return new[] { OperationalFwVersion, RecoveryFwVersion };
            }
            return new[] { OperationalFwVersion };
        }

        private static Version ToVersion(MkhiHeci.FW_VERSION_BLOCK block)
        {
            return new Version(block.Major, block.Minor, block.Hotfix, block.Build);
        }
    }
}
