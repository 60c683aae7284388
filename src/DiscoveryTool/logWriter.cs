/*
 * Writes a plain-text run log whose file name is fixed at construction from a directory, the
 * computer name and a timestamp. Each entry goes through log, which appends one line and closes
 * the file again, so entries land in call order. A write failure is printed to the console and
 * otherwise ignored, and the tool keeps running.
 */
using System;
using DiscoveryTool.DataAccess;
using DiscoveryTool.DataAccess.MeData;
using System.IO;

namespace DiscoveryTool
{
    public class logWriter
    {
        private const string STR_SYSTEM_INFO =
            "Name: {0}" + "\r\n" +
            "Manufacturer: {1}" + "\r\n" +
            "Model: {2}" + "\r\n" +
            "Processor Name: {3}" + "\r\n" +
            "OS Version: {4}";

        private const string STR_ME_INFO =
           "Engine: {0}" + "\r\n" +
           "Version: {1}" + "\r\n" +
           "SVN: {2}";

        private const string STR_ME_INFO_SPS =
           "Engine: {0}" + "\r\n" +
           "Operational Version: {1}" + "\r\n" +
           "Recovery Version: {2}";

        String fileName;
        DateTime date;
        public logWriter(string filepath, DateTime _date)
        {
            date = _date;
            // The directory is joined with a backslash, and HH is the 24-hour clock. Two runs
            // started within the same second get the same name and append to one file.
            fileName = filepath + "\\SA-00086-" + OsData.ComputerName + "-" + date.ToString("yyyy-MM-dd-HH-mm-ss") + ".log";
        }

        public void start()
        {
            log("Tool Started " + date.ToString());
        }

        public void stop()
        {
            log("Tool Stopped");
        }

        public void log(String message)
        {
            try
            {
                File.AppendAllText(fileName, message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine(String.Format("Exception while writing log file. {0}", ex.Message));
            }
        }

        public void log_system_info(string hostname, string manufacturer, string model, string processor, string distribution)
        {
            log(String.Format(STR_SYSTEM_INFO, hostname, manufacturer, model, processor, distribution));
        }

        /// <summary>
        /// versions must be non-null, because both branches read its properties. SPS shows the
        /// operational and recovery versions and ignores svn; any other family shows the
        /// operational version with svn.
        /// </summary>
        public void log_me_info(MeDriverData.PlatformType family, Versions versions, string svn)
        {
            if (family == MeDriverData.PlatformType.SPS)
            {
                log(String.Format(STR_ME_INFO_SPS, MeDriverData.getFamilyName(family), versions.OperationalFwVersion.ToString(), versions.RecoveryFwVersion.ToString()));
            }
            else
            {
                log(String.Format(STR_ME_INFO, MeDriverData.getFamilyName(family), versions.OperationalFwVersion.ToString(), svn));
            }
        }
    }
}
