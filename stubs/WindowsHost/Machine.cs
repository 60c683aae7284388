// Stand-in support: reads the description of the simulated Windows machine that the file named
// by DISCOVERYTOOL_MACHINE holds. Shared by the WindowsHost and MEInfoWin stand-ins.
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsHost
{
    internal static class Machine
    {
        /// <summary>
        /// Reads the description anew at every call: its key=value lines, '#' starting a comment.
        /// Null when the variable or the file is missing, that is, when there is no machine.
        /// </summary>
        public static Dictionary<string, string> Read()
        {
            var path = Environment.GetEnvironmentVariable("DISCOVERYTOOL_MACHINE");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            var values = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Split('#')[0];
                var separator = text.IndexOf('=');
                if (separator > 0)
                {
                    values[text.Substring(0, separator).Trim()] = text.Substring(separator + 1).Trim();
                }
            }
            return values;
        }
    }
}
