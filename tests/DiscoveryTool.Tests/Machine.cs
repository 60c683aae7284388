using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// Runs code on a described machine in an application domain of its own, since the scan's
    /// statics are filled once per domain.
    /// </summary>
    public class Machine : MarshalByRefObject
    {
        /// <summary>
        /// Each domain sets this static itself, so in a domain made by Run it holds that domain's
        /// base folder, which is baseDir when one is given.
        /// </summary>
        public static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Descriptions are key=value lines joined by \n, and each constant adds lines to the one
        /// before it.
        /// </summary>
        public const string Computer =
            "Win32_ComputerSystem.Name=TEST-PC\nWin32_ComputerSystem.Manufacturer=Maker\nWin32_ComputerSystem.Model=M1\nWin32_OperatingSystem.Caption=Windows 10\n";
        public const string IntelPc = Computer + "Win32_Processor.Name=Intel(R) Core(TM) i5\nWin32_Processor.Manufacturer=GenuineIntel\n";
        public const string AmdPc = Computer + "Win32_Processor.Name=AMD Ryzen 5\nWin32_Processor.Manufacturer=AuthenticAMD\n";
        public const string Me11 = IntelPc + "HECI.Clients=MKHI,MKHI_FIX,FWU,ICLS\nHECI.FwVersion=11.8.50.3425\nHECI.Svn=3\nHECI.SptLp=0\nHECI.FwuPlatformType=2\n";
        public const string IclsServices =
            "Service.Intel(R) Capability Licensing Service TCP IP Interface=Running\nService.Intel(R) TPM Provisioning Service=Running\n";

        /// <summary>
        /// Runs body in a new domain on the machine that description describes (null: none),
        /// with data at the domain's "data" slot; baseDir is the folder it loads from.
        /// </summary>
        public static T Run<T>(string description, Func<T> body, string data = null, string baseDir = null)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, description ?? "");
            // A null value removes the variable, so Machine.Read finds no machine. The file is
            // still written so that finally can delete it in both cases.
            Environment.SetEnvironmentVariable("DISCOVERYTOOL_MACHINE", description == null ? null : file);
            Environment.CurrentDirectory = TestDir;
            // A new domain starts with fresh statics, so each run scans anew; ApplicationBase sets
            // where its assemblies load from.
            var domain = AppDomain.CreateDomain("machine", null, new AppDomainSetup { ApplicationBase = baseDir ?? TestDir });
            try
            {
                domain.SetData("data", data);
                // Machine derives from MarshalByRefObject, so this is a proxy and Call runs in the
                // new domain; body and its result cross by serialization.
                var machine = (Machine)domain.CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName);
                return (T)machine.Call(body);
            }
            finally
            {
                // Unloading in finally drops the domain and its statics even when body throws.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        public object Call(Delegate body)
        {
            return body.DynamicInvoke();
        }

        public static string Data
        {
            get { return (string)AppDomain.CurrentDomain.GetData("data"); }
        }

        /// <summary>
        /// What Main runs after FileExtractor.Authenticate() with -f, into a fresh folder; the
        /// registry key it writes is read and removed.
        /// </summary>
        public static Report Scan()
        {
            // A fresh folder holds only this scan's files, so the *.log and *.xml lookups below
            // find the files of this scan alone.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var report = new Report();
            var console = new StringWriter();
            Console.SetOut(console);
            DateTime logTime = DateTime.Now;
            BizLogic.AssessRisk();
            var log = new logWriter(folder, logTime);
            log.start();
            log.log_system_info(DataAccess.OsData.ComputerName, DataAccess.OsData.ComputerManufacturer, DataAccess.OsData.ComputerModel, DataAccess.OsData.CpuBrandstring, DataAccess.OsData.OsVersion);
            if (VproData.MeDriver.errorCode == 0)
            {
                log.log_me_info(VproData.MeDriver.FwPlatformType, VproData.MeDriver.FwVersions, $"{VproData.MeDriver.SVN}");
            }
            log.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));
            BizLogic.SetReKeyStatus();
            // WriteToConsole is private and static, hence the call by reflection.
            typeof(CLI.Program).GetMethod("WriteToConsole", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            xmlDocWriter.writeDoc(folder, logTime);
            registryWriter.writeRegistry();
            log.stop();

            report.Console = console.ToString();
            report.Files = Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
            report.Log = File.ReadAllText(Directory.GetFiles(folder, "*.log")[0]);
            report.Xml = File.ReadAllText(Directory.GetFiles(folder, "*.xml")[0]);
            Directory.Delete(folder, true);
            report.ReKeyStatus = BizLogic.reKeyStatus.ToString();
            using (var key = Registry.LocalMachine.OpenSubKey(registryWriter.path))
            {
                // The ?. lets a missing subkey or value give null instead of throwing.
                report.SystemRisk = key.OpenSubKey("System Status")?.GetValue("System Risk") as string;
                report.SystemRiskValue = key.OpenSubKey("System Status")?.GetValue("System Risk Value")?.ToString();
                report.RecoveryVersion = key.OpenSubKey("ME Firmware Recovery Information")?.GetValue("ME Version") as string;
            }
            CleanRegistry();
            return report;
        }

        /// <summary>
        /// Removes the keys that the scan and the tests write, and their parents when empty.
        /// </summary>
        public static void CleanRegistry()
        {
            // With false, DeleteSubKeyTree does not throw when the key is missing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Intel\Setup and Configuration Software", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Intel\iCLS Client", false);
            // Parents are checked innermost first, and the loop stops at the first one that is
            // missing or not empty, so SOFTWARE is removed only after SOFTWARE\Intel was.
            foreach (var parent in new[] { @"SOFTWARE\Intel", "SOFTWARE" })
            {
                using (var key = Registry.LocalMachine.OpenSubKey(parent))
                {
                    if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0)
                    {
                        return;
                    }
                }
                Registry.LocalMachine.DeleteSubKey(parent);
            }
        }
    }

    /// <summary>
    /// Serializable so that a Report returned from the new domain is copied back by value.
    /// </summary>
    [Serializable]
    public class Report
    {
        public string[] Files;
        public string Console, Log, Xml, ReKeyStatus, SystemRisk, SystemRiskValue, RecoveryVersion;
    }
}
