/*
 * Collects machine, CPU, OS and runtime details into static properties when an instance is
 * constructed, so every construction overwrites the shared values. The runtime version and OS
 * bitness come from Environment; the rest comes from three WMI queries in root\CIMv2, each reading
 * only the first returned object. Any exception is logged and ends collection, leaving values
 * already assigned and the defaults for the rest.
 */
using System;
using System.Linq;
using System.Management;

namespace DiscoveryTool.DataAccess
{
    public class OsData
    {
        /// <summary>
        /// These four default to "Unknown"; OsVersion, DotNetVersion and OsBits start as null.
        /// </summary>
        public static string ComputerName { get; set; } = "Unknown";
        public static string ComputerManufacturer { get; set; } = "Unknown";
        public static string ComputerModel { get; set; } = "Unknown";
        public static string OsVersion { get; set; }
        public static string CpuBrandstring { get; set; } = "Unknown";
        public static string CpuManufacturer { get; set; } = "Unknown";
        public static string DotNetVersion { get; set; }
        public static string OsBits { get; set; }

        public OsData()
        {
            try
            {
                // Environment.Version is the common language runtime version, not the framework
                // product version.
                DotNetVersion = Environment.Version.ToString();
                // Reflects the operating system, so a 32-bit process on 64-bit Windows still
                // reports "x64".
                OsBits = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                var sc = new ManagementScope("root\\CIMv2");
                // Connect throws on failure, and the catch below then leaves the two Environment
                // values set.
                sc.Connect();

                if (sc.IsConnected)
                {

                    using (var ret = new ManagementObjectSearcher(sc, new SelectQuery("Win32_ComputerSystem")).Get())
                    {
                        var mo = ret.Cast<ManagementObject>().FirstOrDefault();
                        // A missing object or a null property value stores "Unknown", so the
                        // remaining queries still run.
                        ComputerName = mo?["Name"]?.ToString() ?? "Unknown";
                        ComputerManufacturer = mo?["Manufacturer"]?.ToString() ?? "Unknown";
                        ComputerModel = mo?["Model"]?.ToString() ?? "Unknown";
                    }

                    using (var ret = new ManagementObjectSearcher(sc, new SelectQuery("Win32_Processor")).Get())
                    {
                        var mo = ret.Cast<ManagementObject>().FirstOrDefault();
                        CpuBrandstring = mo?["Name"]?.ToString() ?? "Unknown";
                        CpuManufacturer = mo?["Manufacturer"]?.ToString() ?? "Unknown";
                    }

                    using (var ret = new ManagementObjectSearcher(sc, new SelectQuery("Win32_OperatingSystem")).Get())
                    {
                        var mo = ret.Cast<ManagementObject>().FirstOrDefault();
                        // No "Unknown" fallback here, so a missing object or Caption leaves
                        // OsVersion null.
                        OsVersion = mo?["Caption"]?.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Messages.WriteDebugLine($"Threw an exception connecting to WMI. {e.Message}");
            }
        }
    }
}
