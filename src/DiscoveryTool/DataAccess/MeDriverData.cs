/*
 * Probes firmware through a sequence of client connections and classifies the platform as SPS, TXE
 * or ME, recording versions, SVN and, on the ME path, a second platform type. The constructor
 * tries the clients "MKHI", "MKHI_FIX" and "FWU" in order; if none yields versions and the driver
 * is absent, it falls back to SPSInfo. errorCode is set to 10 when no driver is found (reset to 0
 * if SPS is recognized) and to 11 on other connection failures. Exceptions set FwVersions to null
 * and FwPlatformType to None, and DllFilePresent is also cleared when a native library is missing.
 * Static helpers turn a PlatformType into display text.
 */
using DiscoveryTool.DataAccess.MeData;
using DiscoveryTool.Properties;
using System;

namespace DiscoveryTool.DataAccess
{
    public class MeDriverData
    {
        public enum PlatformType
        {
            None,
            ME,
            TXE,
            SPS
        };

        /// <summary>
        /// None and any undefined value map to "UNKNOWN".
        /// </summary>
        public static string PlatformTypeString(PlatformType type)
        {
            switch (type)
            {
                case PlatformType.ME:
                    return "Intel(R) ME";
                case PlatformType.TXE:
                    return "Intel(R) TXE";
                case PlatformType.SPS:
                    return "Intel(R) SPS";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Unlike PlatformTypeString, None and undefined values fall through to the ME text.
        /// </summary>
        public static string getFamilyName(MeDriverData.PlatformType type)
        {
            switch (type)
            {
                case MeDriverData.PlatformType.TXE:
                    return Resources.MSG_EXPLANATION_ENG_TXE;
                case MeDriverData.PlatformType.SPS:
                    return Resources.MSG_EXPLANATION_ENG_SPS;
                case MeDriverData.PlatformType.ME:
                default:
                    return Resources.MSG_EXPLANATION_ENG_ME;
            }
        }

        /// <summary>
        /// Replaced by whatever GetVersions returns, so it can become null; it is also set to null
        /// in both exception handlers.
        /// </summary>
        public Versions FwVersions { get; private set; }
        public uint SVN { get; private set; }
        public PlatformType FwPlatformType { get; private set; }
        public Boolean IsSPTLP { get; private set; }
        public bool DllFilePresent { get; private set; } = true;
        /// <summary>
        /// Cleared only when the last client reports NoDriver; it stays false even when the SPS
        /// fallback succeeds.
        /// </summary>
        public bool DriverAvailable { get; private set; } = true;
        /// <summary>
        /// Set only on the ME path when a separate FWU connection succeeds; otherwise it keeps its
        /// default.
        /// </summary>
        public FwuInfo.PlatformType FwuPlatformType;
        /// <summary>
        /// 10 means no driver, 11 means another connection or version failure, and 0 is set when
        /// SPS is identified without a driver.
        /// </summary>
        public int errorCode { get; set; }

        public MeDriverData()
        {
            FwVersions = new Versions();

            try
            {
                FwPlatformType = PlatformType.None;

                IFwInfo meiHandle = null;
                var meiClientNames = new[] { "MKHI", "MKHI_FIX", "FWU" };  // HECI client name
                // The loop stops at the first client that answers and returns versions; otherwise
                // meiHandle ends as the last one tried. Each earlier handle is released first.
                foreach (var meiClientName in meiClientNames)
                {
                    ((HeciWrapper)meiHandle)?.Dispose();
                    meiHandle = new HeciWrapper(meiClientName);
                    Messages.WriteDebugLine($"{meiClientName} status: {meiHandle.GetStatus()}");
                    if (meiHandle.GetStatus() == HeciStatus.SUCCESS)
                    {
                        // A null result does not stop the loop, so the next client name is tried.
                        FwVersions = meiHandle.GetVersions();
                        if (FwVersions != null)
                        {
                            break;
                        }
                    }
                }

                // For example, if the last client connects but GetVersions returns null, this
                // block runs with status SUCCESS and sets errorCode to 11.
                if (meiHandle == null || FwVersions == null || meiHandle.GetStatus() != HeciStatus.SUCCESS)
                {
                    if (meiHandle == null || (meiHandle.GetStatus() == HeciStatus.NoDriver))
                    {
                        Messages.WriteDebugLine("IsSps?");
                        DriverAvailable = false;
                        errorCode = 10;
                        var spsInfo = new SPSInfo();

                        if (spsInfo.Read())
                        {
                            // Taken even when IsSps turns out false; then FwPlatformType stays
                            // None with the SPSInfo versions kept.
                            FwVersions = spsInfo.SPSFwVersions;

                            if (FwVersions.IsSps)
                            {
                                FwPlatformType = PlatformType.SPS;
                                SVN = 0;
                                errorCode = 0;
                            }
                        }
                    }
                    else
                    {
                        errorCode = 11;
                    }
                    ((HeciWrapper)meiHandle)?.Dispose();
                    // Returning here skips all classification below.
                    return;
                }

                if (FwVersions != null)
                {
                    Messages.WriteDebugLine(string.Format("Firmware data: Maj: {0}, Min: {1}, Rev: {2}, Build: {3}", FwVersions.OperationalFwVersion.Major, FwVersions.OperationalFwVersion.Minor, FwVersions.OperationalFwVersion.Build, FwVersions.OperationalFwVersion.Revision));
                    // SVN stays at its default and no FWU connection is opened for SPS.
                    if (FwVersions.IsSps)
                    {
                        FwPlatformType = PlatformType.SPS;
                    }
                    else
                    {
                        // For Legacy ME versions
                        // Earlier versions of Intel ME do not contain firmware types, check version based on version range.
                        Messages.WriteDebugLine("isTxePlatform?");
                        // Decided by major version alone (3 or 4); the SVN comes from the handle
                        // that returned the versions.
                        if (isTxePlatform())
                        {
                            FwPlatformType = PlatformType.TXE;
                            SVN = meiHandle.GetSvn();
                            Messages.WriteDebugLine($"SVN: {SVN}");
                        }
                        else
                        {
                            Messages.WriteDebugLine("IsSptLp?");
                            IsSPTLP = meiHandle.IsSptLp();
                            // Intel ME firmware is assumed for the rest
                            var fwuHandle = new HeciWrapper("FWU");
                            if (fwuHandle.GetStatus() == HeciStatus.SUCCESS)
                            {
                                Messages.WriteDebugLine($"FWU, meiHandle.Status: {fwuHandle.GetStatus()}");
                                FwPlatformType = PlatformType.ME;
                                SVN = fwuHandle.GetSvn();
                                Messages.WriteDebugLine($"SVN: {SVN}");
                                FwuPlatformType = fwuHandle.FwuInfo.FWU_GetPlatformType();
                                Messages.WriteDebugLine($"FwuPlatformType: {FwuPlatformType}");
                            }
                            fwuHandle.Dispose();
                        }
                    }
                }

                ((HeciWrapper)meiHandle).Dispose();
            }
            catch (DllNotFoundException ex)
            {
                Messages.WriteDebugLine($"We have an exception: {ex.ToString()}");
                FwVersions = null;
                FwPlatformType = PlatformType.None;
                DllFilePresent = false;
            }
            catch (Exception ex)
            {
                Messages.WriteDebugLine($"We have an exception: {ex.ToString()}");
                FwVersions = null;
                FwPlatformType = PlatformType.None;
            }
        }

        /// <summary>
        /// Returns false when no operational version exists; for example, major 4 gives true and
        /// major 11 gives false.
        /// </summary>
        private Boolean isTxePlatform()
        {
            if (FwVersions.OperationalFwVersion == null)
            {
                return false;
            }

            if (FwVersions.OperationalFwVersion.Major == 3 || FwVersions.OperationalFwVersion.Major == 4)
            {
                return true;
            }
            return false;
        }

        private void GatherAmthiData(HeciWrapper meiHandle)
        {
            if (FwVersions.OperationalFwVersion == null)
            {
                FwVersions.OperationalFwVersion = null;
            }
        }

        /// <summary>
        /// Tests the bits in a fixed priority order, and the first match wins: a SKU of 0x18 has
        /// both 0x8 and 0x10 set and yields FullSku. With none of the four bits set, 0 gives
        /// Consumer and 0x4000 gives Unknown.
        /// </summary>
        private static IntelManageabilitySku GetMeManSkuValue(uint sku)
        {
            int IntelMESku_CORPORATE_SKU_BIT = 0x00004000;
            int IntelMESku_AMT_SKU_BIT = 0x00000008;
            int IntelMESku_ASF_SKU_BIT = 0x00000010;
            int IntelMESku_ISM_SKU_BIT = 0x00010000;
            int IntelMESku_LVL3_SKU_BIT = 0x00008000;

            var corporateSku = ((sku & IntelMESku_CORPORATE_SKU_BIT) == IntelMESku_CORPORATE_SKU_BIT);

            if ((sku & IntelMESku_AMT_SKU_BIT) == IntelMESku_AMT_SKU_BIT)
                return IntelManageabilitySku.FullSku;   // Full SKU

            if ((sku & IntelMESku_ASF_SKU_BIT) == IntelMESku_ASF_SKU_BIT)
                return IntelManageabilitySku.ISM;   // Intel AMT ISM

            if ((sku & IntelMESku_ISM_SKU_BIT) == IntelMESku_ISM_SKU_BIT)
                return IntelManageabilitySku.SBA;   // Intel AMT SBA

            if ((sku & IntelMESku_LVL3_SKU_BIT) == IntelMESku_LVL3_SKU_BIT)
                return IntelManageabilitySku.LVL3; // Level 3 (Out Of the Box Experience)

            //legacy bit, needs to be checked after all the SKU's have been checked
            if (!corporateSku)
                return IntelManageabilitySku.Consumer;   // Consumer SKU

            return IntelManageabilitySku.Unknown;
        }
    }
}
