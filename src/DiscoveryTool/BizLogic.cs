/*
 * Turns the gathered firmware data into one risk verdict and, on some platforms, a re-key status,
 * and keeps both in static properties. AssessRisk runs first. It handles unreadable CPU data, a
 * manufacturer string without the expected vendor name and driver error codes, then sends each
 * firmware version to an SPS or a default evaluator. The evaluators only ever raise currentRisk,
 * so the worst verdict wins. The default evaluator sets the private reKeyCheckNeeded flag, so
 * SetReKeyStatus must run after AssessRisk or it reports NOT_RELEVANT. Each verdict also writes a
 * numeric code into VproData.MeDriver.errorCode.
 */
using System;
using System.Linq;
using DiscoveryTool.DataAccess;
using DiscoveryTool.DataAccess.MeData;
using DiscoveryTool.Properties;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace DiscoveryTool
{
    public class BizLogic
    {        
        /// <summary>
        /// The evaluators compare these values with &lt;, so the numeric order is a severity
        /// ladder: inside them a higher value replaces a lower one, never the reverse. Renumbering
        /// members changes which verdict wins. For example, PATCHED (2) from one version followed
        /// by DISCOVERY_UNKNOWN (3) from another ends as DISCOVERY_UNKNOWN.
        /// </summary>
        public enum risks { UNSET = 0, NOTVULNERABLE = 1, DISCOVERY_VULNERABLE_PATCHED = 2, DISCOVERY_UNKNOWN = 3, HECI_NOT_INSTALLED = 4, HECI_ERROR = 5, DISCOVERY_VULNERABLE_NOT_PATCHED = 6 };
        /// <summary>
        /// AssessRisk does not reset this before its version loop, so the loop builds on whatever
        /// value is already held. It starts at UNSET (0), below every verdict.
        /// </summary>
        public static risks currentRisk { get; set; } = risks.UNSET;

        // ReKeyStatus is maintained differently from currentRisk because:
        // 1) We only need to do it - at all - in Intel(R) AMT based platforms (not in SPS).
        // 2) The logic is different, many different status and iCls service may need to be queried.
        // 3) The result is independent, and should be shown regardless of non-vulnerable risk status.
        public enum ReKeyStatus
        {
            REKEY_SUCCESSFULL,
            ICLS_SW_NOT_RUNNING,
            ICLS_SERVICE_NOT_INSTALLED,
            TPM_SERVICE_NOT_INSTALLED,
            TPM_SERVICE_NOT_RUNNING,
            REKEY_NEEDED_CONNECTION_OK,
            REKEY_NEEDED_CONNECTION_OK_PROXY,
            REKEY_NEEDED_CONNECTION_FAILED,
            NOT_RELEVANT,
            REKEY_STATUS_ERROR
        };
        /// <summary>
        /// Starts as REKEY_STATUS_ERROR, so reading it before SetReKeyStatus has run gives an error
        /// status rather than success or NOT_RELEVANT.
        /// </summary>
        public static ReKeyStatus reKeyStatus { get; private set; } = ReKeyStatus.REKEY_STATUS_ERROR;
        /// <summary>
        /// Each failure in SetReKeyStatus appends one newline-prefixed sentence and nothing here
        /// clears it, so repeated failing calls accumulate text.
        /// </summary>
        public static string reKeyStatusError { get; private set;} = "";
        /// <summary>
        /// Only EvaluateDefaultPlatform sets this, and nothing in this class sets it back to false,
        /// so once any evaluated version raised it, it stays true.
        /// </summary>
        private static bool reKeyCheckNeeded { get; set; } = false; // ReKey status is relevant only for Intel(R) AMT platforms.

        /// <summary>
        /// Maps a verdict to display text. UNSET, DISCOVERY_UNKNOWN and HECI_ERROR all give the
        /// generic may-be message. Only HECI_NOT_INSTALLED gets the driver-specific wording.
        /// </summary>
        public static string riskFullNames(risks risk)
        {
            switch (risk)
            {
                case risks.DISCOVERY_VULNERABLE_NOT_PATCHED:
                    return Resources.MSG_VULNERABLE;
                case risks.DISCOVERY_VULNERABLE_PATCHED:
                    return Resources.MSG_PATCHED;
                case risks.NOTVULNERABLE:
                    return Resources.MSG_NOT_VULNERABLE;
                case risks.HECI_ERROR:
                    return Resources.MSG_MAY_BE;
                case risks.HECI_NOT_INSTALLED:
                    return Resources.MSG_MAY_BE_DRIVER;
                case risks.UNSET:
                default:
                    return Resources.MSG_MAY_BE;
            }
        }

        /// <summary>
        /// SPS rule, used only for major 4: a third field (Version.Build) of 4 or more counts as
        /// not vulnerable. Example: 4.0.3.x has Build 3 and is vulnerable, while 4.0.4.x is not.
        /// </summary>
        private static bool IsSPSVulnerable(Version FwVersion)
        {
            bool IsVulnerable = true;

            if (FwVersion.Build >= 4)
                IsVulnerable = false;

            return IsVulnerable;
        }

        /// <summary>
        /// SUCCESSFULL, NOT_RELEVANT and REKEY_STATUS_ERROR all give an empty string, the last two
        /// through the default branch. Error detail for a failed check is kept in reKeyStatusError
        /// instead.
        /// </summary>
        public static string ReKeyStatusToString(ReKeyStatus val)
        {
            switch (val)
            {
                case ReKeyStatus.REKEY_SUCCESSFULL:
                    return "";
                case ReKeyStatus.ICLS_SW_NOT_RUNNING:
                    return Resources.ICLS_OBSOLETE;
                case ReKeyStatus.ICLS_SERVICE_NOT_INSTALLED:
                    return Resources.ICLS_SERVICE_NOT_INSTALLED;
                case ReKeyStatus.TPM_SERVICE_NOT_INSTALLED:
                    return Resources.TPM_SERVICE_NOT_INSTALLED;
                case ReKeyStatus.TPM_SERVICE_NOT_RUNNING:
                    return Resources.TPM_SERVICE_NOT_RUNNING;
                case ReKeyStatus.REKEY_NEEDED_CONNECTION_OK:
                    return Resources.REKEY_NEEDED_CONNECTION_OK;
                case ReKeyStatus.REKEY_NEEDED_CONNECTION_OK_PROXY:
                    return Resources.REKEY_NEEDED_CONNECTION_OK_PROXY;
                case ReKeyStatus.REKEY_NEEDED_CONNECTION_FAILED:
                    return Resources.REKEY_NEEDED_CONNECTION_FAILED;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Settles reKeyStatus through a chain of early returns, and the first condition met
        /// decides the status. The order is: check not needed, re-key unsupported, HECI failure,
        /// re-key already done, then client, service and TPM checks, and finally a live server
        /// test.
        /// </summary>
        public static void SetReKeyStatus()
        {
            if (reKeyCheckNeeded == false)
            {
                reKeyStatus = ReKeyStatus.NOT_RELEVANT;
                return;
            }

            // For ME/SPTLP platforms, we should first check if re-key is supported.
            if ((MeDriverData.PlatformType.ME == VproData.MeDriver.FwPlatformType) && VproData.MeDriver.IsSPTLP)
            {
                // An exception from the support query ends the method with REKEY_STATUS_ERROR
                // instead of going on to the HECI step.
                try
                {
                    if (IclsUtils.IsRekeySupported() == false)
                    {
                        reKeyStatus = ReKeyStatus.NOT_RELEVANT;
                        return;
                    }

                }
                catch
                {
                    reKeyStatus = ReKeyStatus.REKEY_STATUS_ERROR;
                    reKeyStatusError += "\nError while trying to check if re-key is supported.";
                    return;
                }
            }
            
            // Connect to ICLS via HECI
            HeciWrapper Heci = new HeciWrapper("ICLS");

            // The HECI wrapper is disposed on each path here: after the query, in the catch, and
            // in the else branch. It is always released before the IclsUtils checks run.
            if (Heci.Status == HeciStatus.DRIVER_OPENED_SUCCESSFULLY)
            {
                bool isReKeySuccessful = false;
                try
                {
                    isReKeySuccessful = Heci.IclsHeci.ICLS_IsReKeySuccessful();
                    Heci.Dispose();
                }
                catch
                {
                    Heci.Dispose();
                    reKeyStatus = ReKeyStatus.REKEY_STATUS_ERROR;
                    reKeyStatusError += "\nError while trying to check if re-key is needed.";
                    return;
                }

                // A successful re-key ends the check. Only a failed re-key goes on to find the
                // cause.
                if (isReKeySuccessful == true)
                {
                    reKeyStatus = ReKeyStatus.REKEY_SUCCESSFULL;
                    return;
                }
                else
                {
                    // Only the first failing check is reported. So an outdated client is reported
                    // before a missing service, and a missing TPM service before a stopped one.
                    if (IclsUtils.IsIclsUpToDate() == false)
                    {
                        reKeyStatus = ReKeyStatus.ICLS_SW_NOT_RUNNING;
                        return;
                    }

                    if (IclsUtils.isIclsSvcInstalled() == false)
                    {
                        reKeyStatus = ReKeyStatus.ICLS_SERVICE_NOT_INSTALLED;
                        return;
                    }

                    if (IclsUtils.isTpmpSvcInstalled() == false)
                    {
                        reKeyStatus = ReKeyStatus.TPM_SERVICE_NOT_INSTALLED;
                        return;
                    }

                    if (IclsUtils.isTpmpSvcRunning() == false)
                    {
                        reKeyStatus = ReKeyStatus.TPM_SERVICE_NOT_RUNNING;
                        return;
                    }

                    // Initiates connection between iclsClient and backend to:
                    // 1. Update endpoint SKU capabilities.
                    // 2. Re-key if needed.
                    IclsUtils.IclsServerConnectionResult result = IclsUtils.TestIclsServerConnection();
                    // This point is reached only when re-key has not succeeded, so both successful
                    // connection results still map to a re-key-needed status; they differ only in
                    // whether a proxy was used. Any other result counts as a failed connection.
                    switch (result)
                    {
                        case IclsUtils.IclsServerConnectionResult.SUCCESS:
                            reKeyStatus = ReKeyStatus.REKEY_NEEDED_CONNECTION_OK;
                             return;

                        case IclsUtils.IclsServerConnectionResult.SUCCESS_PROXY:
                            reKeyStatus = ReKeyStatus.REKEY_NEEDED_CONNECTION_OK_PROXY;
                            return;

                        default:
                            reKeyStatus = ReKeyStatus.REKEY_NEEDED_CONNECTION_FAILED;
                            return;
                    }
                }
            }
            else
            {
                Heci.Dispose();
                reKeyStatus = ReKeyStatus.REKEY_STATUS_ERROR;
                reKeyStatusError += "\nError while trying to connect to ICLS client.";
                return;
            }
        }

        /// <summary>
        /// Stores and returns the verdict. The pre-checks return early, and the version loop runs
        /// only when none of them applies.
        /// </summary>
        public static risks AssessRisk()
        {
            Versions versions = VproData.MeDriver.FwVersions;
            // We'll look at the current running version first. In most cases - this is the only version that will be tested.         

            if(OsData.CpuBrandstring.Equals("Unknown"))
            {
                currentRisk = risks.DISCOVERY_UNKNOWN;
                VproData.MeDriver.errorCode = 10;
                return currentRisk;
            }
            if(OsData.CpuManufacturer.Contains("Intel") == false)
            {
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = 0;
                return currentRisk;
            }
            // errorCode at this point holds the value left by the driver layer. This switch must
            // run before the evaluators, because they overwrite errorCode with their own codes (0,
            // 100, 101 or 200).
            switch (VproData.MeDriver.errorCode)
            {
                case 10://HECI_DRIVER_NOT_INSTALLED
                    currentRisk = risks.HECI_NOT_INSTALLED;
                    return currentRisk;

                case 11:
                    currentRisk=risks.HECI_ERROR;
                    return currentRisk;
            }
            
            // With no driver error but no version data, the result is still DISCOVERY_UNKNOWN,
            // recorded with code 11.
            if (versions == null)
            {
                currentRisk = risks.DISCOVERY_UNKNOWN;
                VproData.MeDriver.errorCode = 11;
                return currentRisk;
            }
            
            // Every version from GetAllVersions is rated, and each rating only raises currentRisk.
            // For example, if one version rates PATCHED (2) and another has major 0, the result is
            // DISCOVERY_UNKNOWN (3).
            foreach(Version testedVer in versions.GetAllVersions())
            {
                Messages.WriteDebugLine(String.Format("Firmware data: Maj: {0}, Min: {1}, Rev: {2}, Build: {3}",
                testedVer.Major, testedVer.Minor, testedVer.Build, testedVer.Revision));

                // The platform type does not change inside the loop, so all versions go to the
                // same evaluator.
                if (VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.SPS)
                    EvaluateRiskForSpsPlatform(testedVer);
                else
                    EvaluateDefaultPlatform(testedVer);
            }
            return currentRisk;

        }

        /// <summary>
        /// Rates one non-SPS version. Major 0 gives DISCOVERY_UNKNOWN with code 200. ME platforms
        /// with majors 6 to 10 are judged by SKU and version bounds. Other candidates, meaning
        /// majors 3 and 11 or non-ME platforms, are judged by SVN, where below 3 is vulnerable.
        /// Only the SVN path can request a re-key check.
        /// </summary>
        private static void EvaluateDefaultPlatform(Version testedVer)
        {
            if (testedVer.Major == 0)
            {
                if (currentRisk < risks.DISCOVERY_UNKNOWN)
                {
                    currentRisk = risks.DISCOVERY_UNKNOWN;
                    VproData.MeDriver.errorCode = 200;
                }
                return;
            }
            // Majors 3 and 6 through 11 are candidates. Any other major rates as not vulnerable,
            // and only when nothing higher is already held.
            if (testedVer.Major >= 6 && testedVer.Major <=11 || testedVer.Major == 3)
            {
                // For ME platforms with majors 6 to 10, the result depends only on the Full SKU
                // and the version bounds.
                if (VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.ME && testedVer.Major >= 6 && testedVer.Major <=10)
                {
                    if (VproData.MeDriver.FwuPlatformType == FwuInfo.PlatformType.Full)
                    {                        
                        if ((testedVer >= new Version(10, 0, 0, 0) && testedVer < new Version(10, 0, 56, 3002)) ||
                             (testedVer >= new Version(9, 5, 0, 0) && testedVer < new Version(9, 5, 61, 3012)) ||
                             (testedVer >= new Version(9, 0, 0, 0) && testedVer < new Version(9, 1, 42, 3002)) ||
                             (testedVer >= new Version(8, 0, 0, 0) && testedVer < new Version(8, 1, 72, 3002)) ||
                             (testedVer.Major == 7 || testedVer.Major == 6) )
                        {
                            // No < guard is needed because NOT_PATCHED is already the highest
                            // value.
                            currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                            VproData.MeDriver.errorCode = 100;
                            return;
                        }
                        else
                        {
                            if (currentRisk < risks.DISCOVERY_VULNERABLE_PATCHED)
                            {
                                currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                                VproData.MeDriver.errorCode = 101;
                            }
                            return;
                        }

                    }
                    else
                    {
                        // A non-Full SKU with these majors rates not vulnerable whatever the
                        // version.
                        if (currentRisk < risks.NOTVULNERABLE)
                        {
                            currentRisk = risks.NOTVULNERABLE;
                            VproData.MeDriver.errorCode = 0;
                        }
                        return;
                    }
                }
                // SVN 0 to 2 rates unpatched (code 100); 3 and above rates patched (code 101).
                if (VproData.MeDriver.SVN < 3)
                {
                    if (currentRisk < risks.DISCOVERY_VULNERABLE_NOT_PATCHED)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = 100;
                    }
                }
                else
                {
                    if (currentRisk < risks.DISCOVERY_VULNERABLE_PATCHED)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = 101;

                        // The flag is raised only when this call lifts the risk to PATCHED. If an
                        // earlier version already held PATCHED or higher, this branch leaves the
                        // flag as it was.
                        reKeyCheckNeeded = true; // We should check re-key status.
                    }
                }
            }
            else
            {
                // NOTVULNERABLE (1) replaces only UNSET (0), so any earlier verdict stands.
                if (currentRisk < risks.NOTVULNERABLE)
                {
                    currentRisk = risks.NOTVULNERABLE;
                    VproData.MeDriver.errorCode = 0;
                }
                return;
            }
        }

        /// <summary>
        /// Follows the default rating in shape: major 0 is unreadable, major 4 is decided by
        /// IsSPSVulnerable, and any other major is not vulnerable. Each branch only raises
        /// currentRisk, and no SPS branch requests a re-key check.
        /// </summary>
        private static void EvaluateRiskForSpsPlatform(Version testedVer)
        {
            if (testedVer.Major == 0)
            {
                if (currentRisk < risks.DISCOVERY_UNKNOWN)
                {
                    currentRisk = risks.DISCOVERY_UNKNOWN;
                    VproData.MeDriver.errorCode = 200;
                }

                return;
            }
            if (testedVer.Major == 4)
            {
                if (IsSPSVulnerable(testedVer))
                {
                    if (currentRisk < risks.DISCOVERY_VULNERABLE_NOT_PATCHED)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = 100;
                    }

                }
                else
                {
                    if (currentRisk < risks.DISCOVERY_VULNERABLE_PATCHED)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = 101;
                    }
                }
            }

            else
            {
                if (currentRisk < risks.NOTVULNERABLE)
                {
                    currentRisk = risks.NOTVULNERABLE;
                    VproData.MeDriver.errorCode = 0;
                }
            }
            
        }
    }
}
