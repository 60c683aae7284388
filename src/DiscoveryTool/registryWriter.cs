/*
 * Publishes the scan result under a fixed key in HKEY_LOCAL_MACHINE. The old tree is deleted, then
 * rebuilt with base data, hardware data, operational and recovery firmware versions, and the risk
 * verdict. The status values come from BizLogic.currentRisk and MeDriver.errorCode, so
 * writeRegistry must run after AssessRisk. Exceptions are printed to the console instead of being
 * thrown to the caller.
 */
using System;
using System.Reflection;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Management;
using DiscoveryTool.DataAccess;
using DiscoveryTool.DataAccess.MeData;

namespace DiscoveryTool
{
    public class registryWriter
    {
        public static String path = "Software\\Intel\\Setup and Configuration Software\\INTEL-SA-00086 Discovery Tool";

        public static void writeRegistry()
        {
            try
            {
                // The false argument means a missing key, as on a first run, raises no error.
                // Deletion comes first, so a throw later in this method leaves only the subkeys
                // written so far.
                Registry.LocalMachine.DeleteSubKeyTree(path, false);

                RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (regKey != null)
                {
                    WriteBaseInfoToRegistry(regKey);
                    WriteHwInfoToRegistry(regKey.CreateSubKey("Hardware Inventory", RegistryKeyPermissionCheck.ReadWriteSubTree));
                    // The ?. operator passes null when FwVersions is null, and
                    // WriteMeInfoToRegistry then records Unknown.
                    WriteMeInfoToRegistry(regKey.CreateSubKey("ME Firmware Information", RegistryKeyPermissionCheck.ReadWriteSubTree), VproData.MeDriver.FwVersions?.OperationalFwVersion);
                    WriteMeInfoToRegistry(regKey.CreateSubKey("ME Firmware Recovery Information", RegistryKeyPermissionCheck.ReadWriteSubTree), VproData.MeDriver.FwVersions?.RecoveryFwVersion);
                    WriteStatusToRegistry(regKey.CreateSubKey("System Status", RegistryKeyPermissionCheck.ReadWriteSubTree));
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(String.Format("Exception thrown when writing to registry. {0}", e.Message));
            }
        }

        private static void WriteBaseInfoToRegistry(RegistryKey regKey)
        {
            regKey.SetValue("Scan Date", DateTime.Now.ToString());
            regKey.SetValue("Computer Name", OsData.ComputerName);
            regKey.SetValue("Application Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        private static void WriteHwInfoToRegistry(RegistryKey regKey)
        {
            regKey.SetValue("Computer Manufacturer", OsData.ComputerManufacturer);
            regKey.SetValue("Computer Model", OsData.ComputerModel);
            regKey.SetValue("Processor", OsData.CpuBrandstring);
        }

        /// <summary>
        /// Catches its own exceptions, so a failure for one firmware version does not stop the
        /// remaining subkeys. Integer fields are stored as DWORD values. Version's third field is
        /// written as Hotfix and its fourth as Build.
        /// </summary>
        private static void WriteMeInfoToRegistry(RegistryKey regKey, Version version)
        {
            try
            {
                if (version != null)
                {
                    regKey.SetValue("ME Version", version.ToString());
                    regKey.SetValue("ME Version Major", version.Major);
                    regKey.SetValue("ME Version Minor", version.Minor);
                    regKey.SetValue("ME Version Build", version.Revision);
                    regKey.SetValue("ME Version Hotfix", version.Build);
                }
                else
                    regKey.SetValue("ME Version", "Unknown");
                    
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception in ME: {0}", e.Message));
            }
        }

        private static void WriteStatusToRegistry(RegistryKey regKey)
        {
            // Stores both the display text and the numeric code. The evaluators change the two
            // together, so a PATCHED verdict sits beside code 101.
            regKey.SetValue("System Risk", BizLogic.riskFullNames(BizLogic.currentRisk));
            regKey.SetValue("System Risk Value", VproData.MeDriver.errorCode);
        }
    }
}
