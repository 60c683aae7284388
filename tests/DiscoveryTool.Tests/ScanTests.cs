/*
 * Checks the discovery tool's host detection, firmware identification, risk rating, re-key status
 * and reports against simulated machines written as newline-separated key=value text. Each test
 * passes a machine description and a probe function to Machine.Run, which returns what the probe
 * returns. With Machine.Scan that result is a report holding the console text, the log, the XML,
 * the output file names and the registry values. The probes read statics that the program fills,
 * such as OsData, VproData.MeDriver and BizLogic.reKeyStatus, so they are only meaningful when
 * called through Machine.Run. Each theory pairs one machine with the exact string a probe must
 * produce.
 */
using System;
using System.IO;
using System.Linq;
using DiscoveryTool.DataAccess;
using Microsoft.Win32;
using Xunit;

namespace DiscoveryTool.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Me11 plus a successful re-key flag; the tests below expect this machine to rate 101
        /// (patched) and to report REKEY_SUCCESSFULL.
        /// </summary>
        const string Sample = Machine.Me11 + "HECI.ReKeySuccessful=1\n";
        /// <summary>
        /// Risk text expected for value 101; the console, log, XML and registry assertions all
        /// reuse it.
        /// </summary>
        const string Patched = "This system is not vulnerable. It has already been patched.";

        /// <summary>
        /// OsData's statics as the program fills them, through VproData.Host.
        /// </summary>
        static string HostData()
        {
            // Joins the six host fields with "|" so that one Equal checks them all, and yields
            // null when no host was read.
            return VproData.Host == null ? null : String.Join("|", OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.CpuManufacturer, OsData.OsVersion);
        }

        static string Firmware()
        {
            var driver = VproData.MeDriver;
            // An absent recovery version leaves an empty slot, which is why expected strings read
            // "11.8.50.3425  SVN" with two spaces; null FwVersions likewise gives empty slots
            // through ?.
            return $"{driver.FwPlatformType} {driver.errorCode} {driver.FwVersions?.OperationalFwVersion} {driver.FwVersions?.RecoveryFwVersion} SVN {driver.SVN} {driver.IsSPTLP} {driver.FwuPlatformType}";
        }

        static string Risk()
        {
            // The error code separates ratings that share a name, e.g. DISCOVERY_UNKNOWN 10 for no
            // machine versus DISCOVERY_UNKNOWN 200 for firmware version 0.0.0.0.
            return BizLogic.AssessRisk() + " " + VproData.MeDriver.errorCode;
        }

        /// <summary>
        /// Re-key status after the assessment, with the iCLS client's build number (the "data")
        /// in the registry where the client keeps it.
        /// </summary>
        static string ReKey()
        {
            // The build number is written only when the case supplies one, so cases with null see
            // no buildNumber value.
            if (Machine.Data != null)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intel\iCLS Client\Version"))
                {
                    key.SetValue("buildNumber", Machine.Data);
                }
            }
            // The assessment runs before SetReKeyStatus, so the status is computed from the state
            // the assessment leaves.
            BizLogic.AssessRisk();
            BizLogic.SetReKeyStatus();
            // Registry cleanup runs before the result is returned, so the buildNumber written
            // above is not left behind for the next case.
            Machine.CleanRegistry();
            return BizLogic.reKeyStatus.ToString();
        }

        [Fact]
        public void HostDataIsReadFromTheMachine()
        {
            // All six fields come from Machine.IntelPc.
            Assert.Equal("TEST-PC|Maker|M1|Intel(R) Core(TM) i5|GenuineIntel|Windows 10", Machine.Run(Machine.IntelPc, HostData));
        }

        [Fact]
        public void MeFirmwareIsDetected()
        {
            // Only SptLp is flipped to 1, so IsSPTLP reads True while the rest stays Me11: ME,
            // 11.8.50.3425, no recovery version, SVN 3, FWU type Full.
            Assert.Equal("ME 0 11.8.50.3425  SVN 3 True Full", Machine.Run(Machine.Me11.Replace("SptLp=0", "SptLp=1"), Firmware));
        }

        /// <summary>
        /// A 3.x version is typed TXE and a 4.x version SPS, whether it comes through HECI keys or
        /// SPS keys. No firmware gives None with error 10, and an ICLS-only client list gives error
        /// 11; both fall back to 0.0.0.0.
        /// </summary>
        [Theory]
        [InlineData("HECI.Clients=MKHI,FWU\nHECI.FwVersion=3.0.1.1000\nHECI.Svn=1\n", "TXE 0 3.0.1.1000  SVN 1 False Unknown")]
        [InlineData("HECI.Clients=MKHI,FWU\nHECI.FwVersion=4.0.4.100\nHECI.RecoveryVersion=4.0.3.100\n", "SPS 0 4.0.4.100 4.0.3.100 SVN 0 False Unknown")]
        [InlineData("SPS.FwVersion=4.0.3.100\nSPS.RecoveryVersion=4.0.3.100\n", "SPS 0 4.0.3.100 4.0.3.100 SVN 0 False Unknown")]
        [InlineData("", "None 10 0.0.0.0  SVN 0 False Unknown")]
        [InlineData("HECI.Clients=ICLS\n", "None 11 0.0.0.0  SVN 0 False Unknown")]
        public void FirmwareDetectionRules(string firmware, string expected)
        {
            // IntelPc supplies the host, so each case differs only in its firmware lines.
            Assert.Equal(expected, Machine.Run(Machine.IntelPc + firmware, Firmware));
        }

        [Fact]
        public void RiskIsAssessed()
        {
            Assert.Equal("DISCOVERY_VULNERABLE_PATCHED 101", Machine.Run(Machine.Me11, Risk));
        }

        [Theory]
        [InlineData(null, "DISCOVERY_UNKNOWN 10")]
        [InlineData(Machine.AmdPc + "HECI.Clients=MKHI\nHECI.FwVersion=9.1.41.9999\n", "NOTVULNERABLE 0")]
        [InlineData(Machine.IntelPc, "HECI_NOT_INSTALLED 10")]
        [InlineData(Machine.IntelPc + "HECI.Clients=ICLS\n", "HECI_ERROR 11")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=0.0.0.0\n", "DISCOVERY_UNKNOWN 200")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=9.1.41.9999\nHECI.FwuPlatformType=2\n", "DISCOVERY_VULNERABLE_NOT_PATCHED 100")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=9.1.42.3002\nHECI.FwuPlatformType=2\n", "DISCOVERY_VULNERABLE_PATCHED 101")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=9.1.41.9999\nHECI.FwuPlatformType=1\n", "NOTVULNERABLE 0")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=11.8.50.3425\nHECI.Svn=2\n", "DISCOVERY_VULNERABLE_NOT_PATCHED 100")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=3.0.1.1000\nHECI.Svn=1\n", "DISCOVERY_VULNERABLE_NOT_PATCHED 100")]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=12.0.0.1\nHECI.Svn=5\n", "NOTVULNERABLE 0")]
        [InlineData(Machine.IntelPc + "SPS.FwVersion=4.0.3.100\nSPS.RecoveryVersion=4.0.3.100\n", "DISCOVERY_VULNERABLE_NOT_PATCHED 100")]
        [InlineData(Machine.IntelPc + "SPS.FwVersion=4.0.4.100\nSPS.RecoveryVersion=4.0.4.100\n", "DISCOVERY_VULNERABLE_PATCHED 101")]
        [InlineData(Machine.IntelPc + "SPS.FwVersion=3.0.0.1\nSPS.RecoveryVersion=3.0.0.1\n", "NOTVULNERABLE 0")]
        [InlineData(Machine.IntelPc + "SPS.FwVersion=4.0.3.100\nSPS.RecoveryVersion=4.0.4.100\n", "DISCOVERY_VULNERABLE_NOT_PATCHED 100")]
        public void RiskRules(string machine, string expected)
        {
            Assert.Equal(expected, Machine.Run(machine, Risk));
        }

        [Fact]
        public void MissingHeciLibraryIsReportedAndRatedUnknown()
        {
            // A fresh temp folder receives a copy of every test-directory file except
            // HeciWrapper64.dll.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            foreach (var file in Directory.GetFiles(Machine.TestDir).Where(file => Path.GetFileName(file) != "HeciWrapper64.dll"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // The scan runs from the copy through baseDir, so the HECI library cannot be found
            // there.
            var report = Machine.Run(Sample, Machine.Scan, baseDir: folder);

            Assert.Contains("Unable to determine platform type. Some DLL files are missing in the tool directory.", report.Console);
            Assert.Contains("<Value Name=\"System Risk Value\">11</Value>", report.Xml);
            // The risk value 11 matches the error code of the HECI_ERROR case in RiskRules.
            Assert.Equal("11", report.SystemRiskValue);
            // The recursive flag is needed because the folder still holds the copied files.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReKeyStatusIsChecked()
        {
            Assert.Equal("REKEY_SUCCESSFULL", Machine.Run(Sample, ReKey));
        }

        [Theory]
        [InlineData(Machine.IntelPc + "HECI.Clients=MKHI,FWU,ICLS\nHECI.FwVersion=9.1.42.3002\nHECI.FwuPlatformType=2\n", null, "NOT_RELEVANT")]
        [InlineData(Sample + "HECI.SptLp=1\nMEInfo.ReKeyCapable=False\n", null, "NOT_RELEVANT")]
        [InlineData(Machine.Me11, null, "REKEY_STATUS_ERROR")]
        [InlineData(Machine.Me11 + "HECI.ReKeySuccessful=0\n" + Machine.IclsServices, "1.40.0.0", "ICLS_SW_NOT_RUNNING")]
        [InlineData(Machine.Me11 + "HECI.ReKeySuccessful=0\n", "1.47.715.0", "ICLS_SERVICE_NOT_INSTALLED")]
        [InlineData(Machine.Me11 + "HECI.ReKeySuccessful=0\nService.Intel(R) Capability Licensing Service TCP IP Interface=Running\n", "1.50.0.0", "TPM_SERVICE_NOT_INSTALLED")]
        [InlineData(Machine.Me11 + "HECI.ReKeySuccessful=0\nService.Intel(R) Capability Licensing Service TCP IP Interface=Running\nService.Intel(R) TPM Provisioning Service=Stopped\n", "1.50.0.0", "TPM_SERVICE_NOT_RUNNING")]
        [InlineData(Machine.Me11 + "HECI.ReKeySuccessful=0\n" + Machine.IclsServices, "1.50.0.0", "REKEY_NEEDED_CONNECTION_FAILED")]
        public void ReKeyRules(string machine, string iclsBuildNumber, string expected)
        {
            // The third argument is the iCLS build number that ReKey writes into the registry.
            Assert.Equal(expected, Machine.Run(machine, ReKey, iclsBuildNumber));
        }

        [Fact]
        public void ConsoleReportHoldsTheMachineAndItsRisk()
        {
            var console = Machine.Run(Sample, Machine.Scan).Console;

            Assert.Contains("Computer Name: TEST-PC", console);
            Assert.Contains("Processor Name: Intel(R) Core(TM) i5", console);
            // The console report separates lines with "\n", while the log below uses "\r\n".
            Assert.Contains("Engine: Intel(R) ME\nVersion: 11.8.50.3425\nSVN: 3\n", console);
            Assert.Contains("Based on the analysis performed by this tool: " + Patched + "\n\nFor more", console);
        }

        [Fact]
        public void ConsoleExplainsAVulnerableRatingWithTheEngine()
        {
            var console = Machine.Run(Machine.IntelPc + "HECI.Clients=MKHI,FWU\nHECI.FwVersion=3.0.1.1000\nHECI.Svn=1\n", Machine.Scan).Console;

            Assert.Contains("This system is vulnerable.\nExplanation:\nThe detected version of the Intel(R) TXE firmware is considered vulnerable", console);
        }

        [Fact]
        public void LogFileHoldsTheMachineAndItsRisk()
        {
            var log = Machine.Run(Sample, Machine.Scan).Log;

            Assert.Contains("Name: TEST-PC\r\nManufacturer: Maker\r\nModel: M1\r\nProcessor Name: Intel(R) Core(TM) i5\r\nOS Version: Windows 10", log);
            Assert.Contains("Status: " + Patched, log);
        }

        [Fact]
        public void XmlFileHoldsTheMachineAndItsRisk()
        {
            var report = Machine.Run(Sample, Machine.Scan);

            // The log and XML files share one base name and differ only in extension.
            Assert.Equal(report.Files.Single(name => name.EndsWith(".log")).Replace(".log", ".xml"), report.Files.Single(name => name.EndsWith(".xml")));
            Assert.Contains("<Value Name=\"Computer Name\">TEST-PC</Value>", report.Xml);
            Assert.Contains("<Value Name=\"Processor\">Intel(R) Core(TM) i5</Value>", report.Xml);
            Assert.Contains("<Value Name=\"ME Version\">11.8.50.3425</Value>", report.Xml);
            // Line endings are stripped before matching multi-line fragments; with no recovery
            // version the XML shows "Unknown".
            Assert.Contains("<Key Name=\"ME Firmware Recovery Information\">\n    <Value Name=\"ME Version\">Unknown</Value>", report.Xml.Replace("\r", ""));
            Assert.Contains("<Value Name=\"System Risk\">" + Patched + "</Value>\n    <Value Name=\"System Risk Value\">101</Value>", report.Xml.Replace("\r", ""));
        }

        [Fact]
        public void RegistryReportHoldsTheRisk()
        {
            var report = Machine.Run(Sample, Machine.Scan);

            // The registry values hold the same risk text and value as the XML, plus the recovery
            // version, which is "Unknown" here.
            Assert.Equal(Patched + " 101 Unknown", $"{report.SystemRisk} {report.SystemRiskValue} {report.RecoveryVersion}");
        }

        /// <summary>
        /// SPS firmware is logged with separate operational and recovery versions. An AMD host
        /// falls back to the ME layout with zeroed values, and both machines rate 0.
        /// </summary>
        [Theory]
        [InlineData(Machine.IntelPc + "SPS.FwVersion=3.0.0.1\nSPS.RecoveryVersion=3.0.2.1\n", "Engine: Intel(R) SPS\r\nOperational Version: 3.0.0.1\r\nRecovery Version: 3.0.2.1")]
        [InlineData(Machine.AmdPc, "Engine: Intel(R) ME\r\nVersion: 0.0.0.0\r\nSVN: 0")]
        public void LogShowsTheFirmwareInItsEngineLayout(string machine, string firmware)
        {
            var report = Machine.Run(machine, Machine.Scan);

            Assert.Contains(firmware, report.Log);
            Assert.Equal("This system is not vulnerable. 0", report.SystemRisk + " " + report.SystemRiskValue);
        }

        static string WriteIntoAMissingFolder()
        {
            var console = new StringWriter();
            // Console output is redirected here so that the writers' error messages can be
            // returned as a string.
            Console.SetOut(console);
            // The folder does not exist, so both writers fail; the test expects each failure as a
            // printed message rather than a thrown exception.
            new logWriter("/nonexistent/folder", DateTime.Now).log("line");
            xmlDocWriter.writeDoc("/nonexistent/folder", DateTime.Now);
            return console.ToString();
        }

        [Fact]
        public void WriteFailuresArePrintedNotThrown()
        {
            var output = Machine.Run(Machine.IntelPc, WriteIntoAMissingFolder);

            Assert.Contains("Exception while writing log file.", output);
            Assert.Contains("Exception while writing xml file.", output);
        }
    }
}
