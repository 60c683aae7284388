/*
 * Reads the installed client's build number from the registry and compares it with a minimum
 * version, and checks whether two Windows services are installed or running by their exact service
 * names. It tests reachability of a remote service by posting a SOAP health-check request, first
 * with a direct connection and then through the system proxy. It also runs an external executable
 * and parses its standard output to decide whether re-keying is supported. Every method is static
 * and independent, and no state is shared between calls.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DiscoveryTool.DataAccess
{
    class IclsUtils
    {
        /// <summary>
        /// Key opened under HKEY_LOCAL_MACHINE by IsIclsUpToDate; the value named below must hold a
        /// dotted version string.
        /// </summary>
        public const string ICLS_REG_KEY_PATH = @"SOFTWARE\Intel\iCLS Client\Version";
        public const string ICLS_REG_VALUE_NAME = @"buildNumber";

        public const string ICLS_ICLS_SVC_NAME = @"Intel(R) Capability Licensing Service TCP IP Interface";
        public const string ICLS_TPMP_SVC_NAME = @"Intel(R) TPM Provisioning Service";

        /// <summary>
        /// Because "." does not match a newline, group 1 captures the rest of the line after the
        /// phrase and its following whitespace.
        /// </summary>
        private const string MEINFO_REKEY_PATTERN = @"Platform is re-key capable\s+(.*)";
        /// <summary>
        /// SUCCESS_PROXY is returned only when the direct attempt failed and the proxied attempt
        /// passed.
        /// </summary>
        public enum IclsServerConnectionResult { SUCCESS, SUCCESS_PROXY, FAILURE };

        private const string MINIMAL_ICLS_VERSION = "1.47.715.0";

        /// <summary>
        /// Returns false when the key or value is missing or the installed version is lower than
        /// the minimum; an equal version counts as up to date.
        /// </summary>
        public static bool IsIclsUpToDate()
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(ICLS_REG_KEY_PATH))
            {
                if (regKey == null)
                {
                    return false;
                }

                var regValue = regKey.GetValue(ICLS_REG_VALUE_NAME);

                if (regValue == null)
                {
                    return false;
                }

                var iclsVer = new Version(regValue as string);
                var resVer = new Version(MINIMAL_ICLS_VERSION);

                if (resVer.CompareTo(iclsVer) > 0)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool isIclsSvcInstalled()
        {
            // Matches the service key name (ServiceName), not the display name, with a
            // case-sensitive == comparison.
            var service = ServiceController.GetServices().FirstOrDefault(s => ICLS_ICLS_SVC_NAME == s.ServiceName);
            return service != null;
        }

        public static bool isTpmpSvcInstalled()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => ICLS_TPMP_SVC_NAME == s.ServiceName);
            return service != null;
        }

        /// <summary>
        /// A missing service gives false, as does any status other than Running, such as Stopped or
        /// StartPending.
        /// </summary>
        public static bool isTpmpSvcRunning()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => ICLS_TPMP_SVC_NAME == s.ServiceName);
            return (service != null && service.Status == ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Returns true only when the response body contains a HealthCheckResult of 0; any
        /// exception, including the WebException that GetResponse throws for HTTP error statuses,
        /// becomes false.
        /// </summary>
        private static bool performHealthCheck(bool autoProxyDetect)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("https://ias.vendor.example");

                if (false == autoProxyDetect)
                {
                    //this should disable proxy support using default windows configuration (proxy set via IE)
                    req.Proxy = null;
                }

                var postData = @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:int=""http://ps.upgrades.vendor.example/""><s:Body><int:HealthCheck><int:healthCheckParameter>0</int:healthCheckParameter></int:HealthCheck></s:Body></s:Envelope>";
                var data = System.Text.Encoding.ASCII.GetBytes(postData);
                req.Method = "POST";
                req.ContentType = "text/xml";
                // ContentLength must equal the byte count written below, or writing the request
                // stream fails.
                req.ContentLength = data.Length;

                using (var stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                var response = (HttpWebResponse)req.GetResponse();
                var responseStr = new StreamReader(response.GetResponseStream()).ReadToEnd();

                // Plain substring test, so the "ps1" prefix and exact markup must appear in the
                // reply.
                if (responseStr.Contains("<ps1:HealthCheckResult>0</ps1:HealthCheckResult>"))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes at most two requests: direct first, then with the default proxy left in place.
        /// </summary>
        public static IclsServerConnectionResult TestIclsServerConnection()
        {
            if (performHealthCheck(false))
            {
                return IclsServerConnectionResult.SUCCESS;
            }

            if (performHealthCheck(true))
            {
                return IclsServerConnectionResult.SUCCESS_PROXY;
            }

            return IclsServerConnectionResult.FAILURE;
        }

        /// <summary>
        /// Exceptions from Process.Start, for example when the executable cannot be found, are not
        /// caught here and reach the caller.
        /// </summary>
        public static bool IsRekeySupported()
        {
            var pr = new Process();
            pr.StartInfo.FileName = "MEInfoWin.exe";
            pr.StartInfo.Arguments = "";
            pr.StartInfo.UseShellExecute = false;
            pr.StartInfo.RedirectStandardOutput = true;
            pr.Start();

            // Output is read fully before waiting, so the child cannot block on a full output
            // pipe; the 10-second wait only runs after output has closed.
            var output = pr.StandardOutput.ReadToEnd();
            pr.WaitForExit(10 * 1000);
            pr.Dispose();

            var rgx = new Regex(MEINFO_REKEY_PATTERN);
            var m = rgx.Match(output);
            // With no match, Groups[1].Value is an empty string, so the method returns false.
            var rkStr = m.Groups[1].Value;

            // Case-sensitive: "true" in lower case gives false.
            if (rkStr.Contains("True"))
            {
                return true;
            }

            return false;
        }
    }
}
