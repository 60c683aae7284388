/*
 * Writes the scan's results as an XML file of nested Key elements, each with a Name attribute,
 * holding Value elements with a Name attribute and text. It reads the state held in OsData,
 * VproData and BizLogic at the time of the call, so it records whatever the scan has filled in by
 * then. StartKey leaves each element open, so every StartKey needs a matching WriteEndElement.
 */
using System;
using System.Reflection;
using System.Xml;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    public class xmlDocWriter
    {
        /// <summary>
        /// Writes what registryWriter records, under the same key and value names, into a file
        /// named as logWriter names its log but ending .xml. Any exception is caught and printed,
        /// so a failure does not stop the tool.
        /// </summary>
        public static void writeDoc(string filePath, DateTime date)
        {
            try
            {
                // The time pattern gives names that sort by time and contain no colons, which
                // Windows file names do not allow.
                var fileName = filePath + "\\SA-00086-" + OsData.ComputerName + "-" + date.ToString("yyyy-MM-dd-HH-mm-ss") + ".xml";
                using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
                {
                    // The root key takes the text after the last backslash of the path: A\B\C
                    // gives C. A path without a backslash is used whole, since LastIndexOf gives
                    // -1 and the start becomes 0.
                    StartKey(writer, registryWriter.path.Substring(registryWriter.path.LastIndexOf('\\') + 1));
                    // Unlike the file name, this date uses the current culture's default format.
                    WriteValue(writer, "Scan Date", date.ToString());
                    WriteValue(writer, "Computer Name", OsData.ComputerName);
                    WriteValue(writer, "Application Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                    StartKey(writer, "Hardware Inventory");
                    WriteValue(writer, "Computer Manufacturer", OsData.ComputerManufacturer);
                    WriteValue(writer, "Computer Model", OsData.ComputerModel);
                    WriteValue(writer, "Processor", OsData.CpuBrandstring);
                    writer.WriteEndElement();

                    // The ?. gives null when no versions were read, and WriteMeInfo then writes
                    // Unknown.
                    WriteMeInfo(writer, "ME Firmware Information", VproData.MeDriver.FwVersions?.OperationalFwVersion);
                    WriteMeInfo(writer, "ME Firmware Recovery Information", VproData.MeDriver.FwVersions?.RecoveryFwVersion);

                    StartKey(writer, "System Status");
                    WriteValue(writer, "System Risk", BizLogic.riskFullNames(BizLogic.currentRisk));
                    WriteValue(writer, "System Risk Value", VproData.MeDriver.errorCode.ToString());
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception while writing xml file. {0}", e.Message));
            }
        }

        /// <summary>
        /// A null version records "Unknown" instead of the detail values, as in the registry.
        /// </summary>
        private static void WriteMeInfo(XmlWriter writer, string name, Version version)
        {
            StartKey(writer, name);
            if (version != null)
            {
                WriteValue(writer, "ME Version", version.ToString());
                WriteValue(writer, "ME Version Major", version.Major.ToString());
                WriteValue(writer, "ME Version Minor", version.Minor.ToString());
                // Versions builds a Version as Major.Minor.Hotfix.Build, so Revision holds the
                // build and Build holds the hotfix: 11.8.50.3425 gives build 3425 and hotfix 50.
                WriteValue(writer, "ME Version Build", version.Revision.ToString());
                WriteValue(writer, "ME Version Hotfix", version.Build.ToString());
            }
            else
                WriteValue(writer, "ME Version", "Unknown");
            writer.WriteEndElement();
        }

        private static void StartKey(XmlWriter writer, string name)
        {
            writer.WriteStartElement("Key");
            writer.WriteAttributeString("Name", name);
        }

        private static void WriteValue(XmlWriter writer, string name, string value)
        {
            writer.WriteStartElement("Value");
            writer.WriteAttributeString("Name", name);
            writer.WriteString(value);
            writer.WriteEndElement();
        }
    }
}
