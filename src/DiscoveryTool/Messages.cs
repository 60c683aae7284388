/*
 * Holds the fixed English texts for the report: risk verdicts, system-information labels, help
 * text and re-key diagnostics. They are const, so their values are copied into each assembly that
 * uses them at build time, and editing one means rebuilding those callers. Only CONTACT_OEM_MSG
 * has a format placeholder. In the multi-line messages, \r\n supplies the line breaks.
 */
using System;

namespace DiscoveryTool
{
    public class Messages
    {
        /// <summary>
        /// BizLogic.riskFullNames reads verdict texts with these same names from Resources, not
        /// from these constants, so editing them here does not change that method's output.
        /// </summary>
        public const string MSG_NOT_VULNERABLE = "This system is not vulnerable.";
        public const string MSG_VULNERABLE = "This system is vulnerable.";
        public const string MSG_PATCHED = "This system is not vulnerable. It has already been patched.";
        public const string MSG_RISK_ASSESSMENT = "Risk Assessment";
        public const string MSG_PER_RESULT = "Based on the analysis performed by this tool:";
        public const string MSG_EXPL = "Explanation:";
        /// <summary>
        /// Takes one argument in {0} when passed to String.Format. Any other literal brace in this
        /// text would have to be doubled, or formatting throws FormatException.
        /// </summary>
        public const string CONTACT_OEM_MSG = "The detected version of the {0} firmware is considered vulnerable for INTEL-SA-00086.\r\n" +
                                              "Contact your system manufacturer for support and remediation of this system.";
        public const string MSG_APP_NAME = "INTEL-SA-00086 Detection Tool";
        public const string MSG_APP_VER = "Application Version:";
        public const string MSG_SCAN_DATE = "Scan date:";
        public const string MSG_SYS_INFO = "Host Computer Information";
        /// <summary>
        /// logWriter's format strings repeat these labels as literal text rather than using these
        /// constants, so changing a label here does not change the log file.
        /// </summary>
        public const string MSG_NAME = "Name:";
        public const string MSG_MANUFACTURER = "Manufacturer:";
        public const string MSG_MODEL = "Model:";
        public const string MSG_PROC = "Processor Name:";
        public const string MSG_OS = "OS Version:";
        public const string MSG_ME_INFO = "Intel(R) ME Information";
        public const string MSG_ENGINE = "Engine:";
        public const string MSG_FW_VERSION = "Version:";
        public const string MSG_MAY_BE_DRIVER = "Detection Error: This system may be vulnerable, either the Intel(R) MEI/TXEI driver is not installed (available from your system manufacturer) or the system manufacturer does not permit access to the ME/TXE from the host driver.";
        public const string MSG_MAY_BE = "Detection Error: This system may be vulnerable.";
        public const string MSG_PRIV = "This tool needs elevated privileges to run.";
        /// <summary>
        /// The trailing colon and space leave room for MORE_INFO_STR_LINK to be appended directly.
        /// </summary>
        public const string MORE_INFO_STR = "For more information refer to the SA-00086 Detection Tool Guide or the Intel security advisory Intel-SA-00086 at the following link: ";
        public const string MORE_INFO_STR_LINK = "https://security-center.example/advisory.aspx?intelid=INTEL-SA-00086&languageid=en-fr";
        public const string ICLS_OBSOLETE = "Installed Intel(R) Capability Licensing Service Client is obsolete. Minimum required version is 1.47.715.0. Please update the Intel(R) Capability Licensing Service Client software (available from your system manufacturer).";
        public const string ICLS_SERVICE_NOT_INSTALLED = "Service Intel(R) Capability Licensing Service TCP IP Interface is not installed. Please install the Intel(R) Capability Licensing Service Client software (available from your system manufacturer).";
        public const string TPM_SERVICE_NOT_INSTALLED = "Service Intel(R) TPM Provisioning Service is not installed. Please install the Intel(R) Capability Licensing Service Client software (available from your system manufacturer).";
        public const string TPM_SERVICE_NOT_RUNNING = "Service Intel(R) TPM Provisioning Service is not running. Please contact your system manufacturer for support.";
        public const string REKEY_NEEDED_CONNECTION_OK = "Intel(R) Capability Licensing Service Client software is installed and healthy, but re-key has failed. Please contact your system manufacturer for support."; 
        /// <summary>
        /// The doubled backslashes are C# escapes, so the shown path has single backslashes.
        /// %ProgramData% stays literal text, because a string constant expands no environment
        /// variables.
        /// </summary>
        public const string REKEY_NEEDED_CONNECTION_OK_PROXY = "Network is OK but Intel(R) Capability Licensing Service Client may require HTTP proxy server settings to be configured in: '%ProgramData%\\Intel\\iCLS Client\\conf\\iclsProxy.conf'.\r\n" + 
                                                               "Note that Intel(R) Capability Licensing Service Client does not support auto configuration scripts nor automatic proxy detection.";
        /// <summary>
        /// The compiler joins these concatenated literals into one constant. Each \r\n starts a new
        /// line of the cause list.
        /// </summary>
        public const string REKEY_NEEDED_CONNECTION_FAILED = "No connection to Intel(R) TCS Backend.\r\n" + 
                                                             "Possible causes:\r\n" + 
                                                             "- No network connection (Wi-Fi or other)\r\n" +
                                                             "- No access to https://ias.example (blocked by firewall)\r\n" +
                                                             "- No HTTP proxy configured";
        public const string MSG_FW_SVN = "SVN:";
        public const string MSG_COMPUTER_NAME = "Computer Name:";
        public const string MSG_OPERATIONAL_FW_VERSION = "Operational Version:";
        public const string MSG_RECOVERY_FW_VERSION = "Recovery Version:";
        public const string COPYRIGHT_MSG = "Copyright(C) 2017-2018, Intel Corporation, All rights reserved.";
        public const string RUNNING_MSG = "System analysis running - please wait...";
        
        public static void WriteDebugLine(string msg)
        {
        }
    }
}
