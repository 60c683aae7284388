/*
 * Holds process-wide shared state: one OsData and one MeDriverData, created when the class
 * initializes and reached through get-only static properties, plus two fixed name tables. BizLogic
 * and registryWriter read and update MeDriver through here.
 */
using System.Net.Sockets;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    public static class VproData
    {
        public enum ExposureTestResult
        {
            Unkown,
            Exposed,
            NotExposed
        }

        public static string[] IntelManageabilitySkuFullNames { get; } = { "Unknown", "Consumer", "Intel(R) Level III Manageability", "Intel(R) Standard Manageability", "Intel(R) Small Business Advantage(SBA)", "Intel(R) Full Manageability" };
        public static string[] ProvisioningStrings { get; } = { "None Detected", "Not Provisioned", "Provisioning in Process", "Provisioned" };
        public static OsData Host { get; } = new OsData();
        public static MeDriverData MeDriver { get; } = new MeDriverData();

    }

}
