/*
 * Runs the tool in two stages through the same executable. Started without --directory, it
 * extracts native files into a new temporary folder that only administrators may access, copies
 * itself there, relaunches with the forwarded switches plus --directory, and exits with the
 * child's code. Started with --directory, it checks that it runs from that folder, that the
 * folder's rules name only administrators and that the native files pass signature checks. It then
 * assesses risk and reports to a log, the console, an optional XML file and the registry. Handled
 * setup failures exit with code 11.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DiscoveryTool;
using DiscoveryTool.DataAccess;
using CommandLine;

namespace DiscoveryTool.CLI
{
    class Program
    {
        /// <summary>
        /// Exit code for rejected starts: parse errors, a bad delay, extraction IO errors, and
        /// failed folder or signature checks.
        /// </summary>
        static readonly int DetectionErrorExitCode;

        /// <summary>
        /// Runs before Run, so the resolver for assemblies embedded as resources is in place before
        /// any code that needs them executes.
        /// </summary>
        static Program()
        {
            DetectionErrorExitCode = 11;

            FileExtractor.Init("DiscoveryTool.CLI", AppDomain.CurrentDomain);
        }

        /// <summary>
        /// Mono compiles a method before it runs the class constructor, so the code that needs
        /// the embedded assemblies stays out of Main until the resolver is registered.
        /// </summary>
        static void Main(string[] args)
        {
            Run(args);
        }

        static void Run(string[] args)
        {
            var options = new Options();

            // The factory returns the existing instance, so the parsed values land in the object
            // that also holds ParserResult.
            options.ParserResult = Parser.Default.ParseArguments(() => options, args);
            if (options.ParserResult.Tag == ParserResultType.NotParsed)
            {
                // Error parsing and CommandLine already printed the error to console
                options.GetUsage();
                Environment.Exit(DetectionErrorExitCode);
            }

            // Handle programmed delay starting analysis
            if (options.DelayInSecs > 0 && options.DelayInSecs <= 600)
            {
                Console.WriteLine($@"INTEL-SA-00086 Detection Tool will start analysis in {options.DelayInSecs}sec.");
                Thread.Sleep(options.DelayInSecs * 1000);
                Messages.WriteDebugLine(@"Start processing");
            }
            else if (options.DelayInSecs < 0 || options.DelayInSecs > 600)
            {
                System.Console.WriteLine($@"Invalid delay value supplied: {options.DelayInSecs}secs.");
                System.Console.WriteLine(options.GetUsage());
                Environment.Exit(DetectionErrorExitCode);
            }

            // Resolved before the relaunch because the child runs with the temporary folder as its
            // working directory, so a relative path would point somewhere else.
            options.FilePath = Path.GetFullPath(options.FilePath);

            if (null == options.Directory)
            {
                int retVal = DetectionErrorExitCode; 
                try
                {
                    // A random name under the user's temporary path. Extract creates the folder
                    // with an administrators-only rule.
                    var directoryPath = Path.GetTempPath() + Path.GetRandomFileName();
                    // false skips copying the localization resources. Only the native files for
                    // this process's bitness are written.
                    FileExtractor.Extract(directoryPath, false);

                    // Rebuilds the switches for the child. The delay is not forwarded, so the wait
                    // happens only in the first stage.
                    var extractorArgs = new List<string>();

                    if (options.DontWriteRegistry)
                    {
                        extractorArgs.Add("-n");
                    }

                    if (options.Noconsole)
                    {
                        extractorArgs.Add("-c");
                    }

                    if (options.WriteFile)
                    {
                        extractorArgs.Add("-f");
                    }

                    if (null != options.FilePath)
                    {
                        // Trailing backslashes must be doubled so they do not escape the closing quote
                        var quotedFilePath = Regex.Replace(options.FilePath, @"(\\+)$", "$1$1");
                        extractorArgs.Add($"-p \"{quotedFilePath}\"");
                    }

                    // Aggregate puts a space before each switch, e.g. " -n -f -p \"C:\out\"". Run
                    // adds --directory and returns the child's exit code once the child's output
                    // has been echoed.
                    retVal = FileExtractor.Run(extractorArgs.Aggregate("", (acc, s) => acc + " " + s), true);
                }
                catch (IOException e)
                {
                    Console.WriteLine("Unexpected Error {0}.\nPlease refer to the INTEL-SA-00086 Detection Tool user guide for more information.", e.Message);
                    Environment.Exit(DetectionErrorExitCode);
                }
                // exit in all cases, because we already ran the real code from extractorpath
                Environment.Exit(retVal);
            }

            // check whether the executable runs from the extracted directory
            var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var extractedTemporaryDir = options.Directory;
            if (currentDir != extractedTemporaryDir)
            {
                Environment.Exit(DetectionErrorExitCode);
            }

            // Every inherited and explicit access rule on the folder must belong to the built-in
            // administrators group.
            if (!FileExtractor.FolderAdminsAccessOnly(extractedTemporaryDir))
            {
                Environment.Exit(DetectionErrorExitCode);
            }

            try
            {
                // Checks each native file in the executable's folder and throws CertSignException,
                // carrying the file name, at the first one that fails.
                FileExtractor.Authenticate();
            }
            catch (FileExtractor.CertSignException e)
            {
                Console.WriteLine("The signature of the file {0} cannot be validated.\nPlease refer to the INTEL-SA-00086 Detection Tool user guide for more information.", e.Message);
                Environment.Exit(DetectionErrorExitCode);
            }

            // One timestamp shared by the log and the XML file, so both name the same scan.
            DateTime logTime = DateTime.Now;

            //Assess the risk
            BizLogic.AssessRisk();

            //Establish a log (print to console)
            var log = new logWriter(options.FilePath, logTime);
            // The log writes to the console as it runs and is closed by stop after all other
            // outputs.
            log.start();

            // Log PC platform information
            log.log_system_info(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.OsVersion);

            // Firmware details are logged only when the driver query reported no error.
            if (VproData.MeDriver.errorCode == 0)
            {
                log.log_me_info(VproData.MeDriver.FwPlatformType, VproData.MeDriver.FwVersions, $"{VproData.MeDriver.SVN}");
            }

            //Log risk message
            log.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));

            // Test "Re-Key" status 
            BizLogic.SetReKeyStatus();
            // An empty string means the re-key test ran without error.
            if (BizLogic.reKeyStatusError.Length > 0)
            {
                log.log($"Re-Key test failed: {BizLogic.reKeyStatusError}");
            }

            // If the status is relevant and no error is reported
            if ((BizLogic.ReKeyStatus.NOT_RELEVANT != BizLogic.reKeyStatus) &&
                (BizLogic.ReKeyStatus.REKEY_STATUS_ERROR != BizLogic.reKeyStatus))
            {
                // Any status other than REKEY_SUCCESSFULL, once NOT_RELEVANT and error have been
                // excluded, counts as a re-key being needed.
                bool reKeyNeeded = BizLogic.ReKeyStatus.REKEY_SUCCESSFULL != BizLogic.reKeyStatus;
                log.log($"Re-Key needed: {(reKeyNeeded ? "True" : "False")}");
                if (reKeyNeeded)
                {
                    log.log($"REKEY_ERROR value: {(int)BizLogic.reKeyStatus}");
                }
            }

            // Output to console unless disabled
            if (!options.Noconsole)
            {
                WriteToConsole();
            }

            // write the xml file only when asked to
            if (options.WriteFile)
            {
                xmlDocWriter.writeDoc(options.FilePath, logTime);
            }

            // write to registry unless disabled
            if (!options.DontWriteRegistry)
            {
                registryWriter.writeRegistry();
            }

            //End log
            log.stop();

            // The driver error code becomes this process's exit code, and the first stage passes
            // it on as its own. 0 means the driver was read successfully.
            Environment.Exit(VproData.MeDriver.errorCode);
            
        }

        /// <summary>
        /// Prints the report from static data that AssessRisk and SetReKeyStatus fill, so it must
        /// run after both.
        /// </summary>
        private static void WriteToConsole()
        {
            System.Console.WriteLine(@"INTEL-SA-00086 Detection Tool");
            System.Console.WriteLine($@"Application Version: {Assembly.GetExecutingAssembly().GetName().Version}");

            // None means the firmware type could not be read. The error is printed, and the rest
            // of the report still follows with whatever data is available.
            if (MeDriverData.PlatformType.None == VproData.MeDriver.FwPlatformType)
            {
                System.Console.WriteLine();
                System.Console.Write("Error: Unable to determine platform type.");
                if(!VproData.MeDriver.DllFilePresent)
                {
                    System.Console.Write(" Some DLL files are missing in the tool directory.");
                }
                System.Console.WriteLine();
                System.Console.WriteLine();
            }

            System.Console.WriteLine($@"Computer Name: {OsData.ComputerName}");
            // Takes the current time rather than logTime, so the printed date can differ slightly
            // from the one in the log and XML.
            System.Console.WriteLine($@"Scan date: {DateTime.Now}");

            System.Console.WriteLine();

            System.Console.WriteLine(@"*** Host Computer Information ***");
            System.Console.WriteLine($@"Manufacturer: {OsData.ComputerManufacturer}");
            System.Console.WriteLine($@"Model: {OsData.ComputerModel}");
            System.Console.WriteLine($@"Processor Name: {OsData.CpuBrandstring}");
            System.Console.WriteLine($@"OS Version: {OsData.OsVersion}");
            System.Console.WriteLine();
            System.Console.WriteLine(@"*** Intel(R) ME Information ***");
            System.Console.WriteLine($@"Engine: {MeDriverData.getFamilyName(VproData.MeDriver.FwPlatformType)}");
            // Server platforms print operational and recovery versions, others only the
            // operational one. Each prints Unknown when the version object or field is null.
            if (MeDriverData.PlatformType.SPS == VproData.MeDriver.FwPlatformType)
            {
                System.Console.WriteLine($"Operational Version: {((null!=VproData.MeDriver.FwVersions)&&(null!=VproData.MeDriver.FwVersions.OperationalFwVersion) ? $"{VproData.MeDriver.FwVersions.OperationalFwVersion}" : "Unknown")}");
                System.Console.WriteLine($"Recovery Version: {((null != VproData.MeDriver.FwVersions) && (null != VproData.MeDriver.FwVersions.RecoveryFwVersion) ? $"{VproData.MeDriver.FwVersions.RecoveryFwVersion}" : "Unknown")}");
            }
            else
            {
                System.Console.WriteLine($"Version: {((null != VproData.MeDriver.FwVersions) && (null != VproData.MeDriver.FwVersions.OperationalFwVersion) ? $"{VproData.MeDriver.FwVersions.OperationalFwVersion}" : "Unknown")}");
            }
            System.Console.WriteLine($@"SVN: {VproData.MeDriver.SVN}");
            System.Console.WriteLine();

            System.Console.WriteLine(@"*** Risk Assessment ***");
            System.Console.WriteLine($@"Based on the analysis performed by this tool: {BizLogic.riskFullNames(BizLogic.currentRisk)}");
            // The re-key text is shown for every status except not relevant and successful,
            // including the error status.
            if ((BizLogic.reKeyStatus != BizLogic.ReKeyStatus.NOT_RELEVANT) && (BizLogic.ReKeyStatus.REKEY_SUCCESSFULL != BizLogic.reKeyStatus))
            {
                System.Console.WriteLine(BizLogic.ReKeyStatusToString(BizLogic.reKeyStatus));
            }

            if (BizLogic.risks.DISCOVERY_VULNERABLE_NOT_PATCHED == BizLogic.currentRisk)
            {
                System.Console.WriteLine("Explanation:");
                System.Console.WriteLine(String.Format(
                    "The detected version of the {0} firmware is considered vulnerable for INTEL-SA-00086.\r\nContact your system manufacturer for support and remediation of this system.",
                    MeDriverData.getFamilyName(VproData.MeDriver.FwPlatformType)));
            }
            System.Console.WriteLine();
            System.Console.WriteLine("For more information refer to the SA-00086 Detection Tool Guide or the Intel security advisory Intel-SA-00086 at the following link: https://security-center.example/advisory.aspx?intelid=INTEL-SA-00086&languageid=en-fr");
            System.Console.WriteLine("Copyright(C) 2017, Intel Corporation, All rights reserved.");

        }
    }
}
