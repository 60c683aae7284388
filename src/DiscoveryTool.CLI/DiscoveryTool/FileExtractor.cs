/*
 * Unpacks native files stored as manifest resources into a folder that only administrators may
 * access, relaunches the entry executable from that folder, and later verifies the folder and the
 * files. Init must run first: it records the resource-name prefix and hooks assembly resolution.
 * Extract stores the folder path that Run reads, so Run works only after Extract in the same
 * process. The process bitness picks one of two file lists, and Extract and Authenticate both use
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Intel.Cyrator.Security.Authenticode;

namespace DiscoveryTool
{
    internal static class FileExtractor
    {
        /// <summary>
        /// The message is the name of the file that failed, which Program prints.
        /// </summary>
        public class CertSignException : Exception
        {
            public CertSignException(string message) : base(message) { }
        }

        /// <summary>
        /// The two lists differ only in the wrapper and discovery library names. Their order sets
        /// the order of extraction and checking.
        /// </summary>
        private static readonly string[] X64 = new[]
        {
            "HeciWrapper64.dll",    //Wrapper which provides access to HECI
            "MEInfoWin.exe",        //Executable that uses HECI command to communicates with ME
            "Idrvdll.dll",          //Odd driver finder & registry provider
            "Pmxdll.dll",           //Pmx driver finder & registry provider
            "ISHLib.dll",           //.NET HECI Communication library
            "SPSDiscovery_x64.dll"  //Discovery library
        };

        private static readonly string[] X86 = new[]
        {
            "HeciWrapper32.dll",    //Wrapper which provides access to HECI
            "MEInfoWin.exe",        //Executable that uses HECI command to communicates with ME
            "Idrvdll.dll",          //Odd driver finder & registry provider
            "Pmxdll.dll",           //Pmx driver finder & registry provider
            "ISHLib.dll",           //.NET HECI Communication library
            "SPSDiscovery_x86.dll"  //Discovery library
        };

        /// <summary>
        /// Set by Extract. In the second stage Extract is not called, so it stays null there.
        /// </summary>
        private static string _dirName;
        private static string _namespace;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string dllName);

        public static void Authenticate()
        {
            // Uses the executing assembly's folder, which in the second stage is the extracted
            // folder.
            var dllFiles = Is64Bit() ? X64 : X86;
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var dllFile in dllFiles)
            {
                if (!Authenticode.AuthenticateDLL(Path.Combine(assemblyDir, dllFile))) 
                    throw new CertSignException(dllFile);
            }
        }

        public static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var resourceName = _namespace + '.' + name + ".dll";
            using (Stream resFilestream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resFilestream == null) return null;
                var bytes = new byte[resFilestream.Length];
                resFilestream.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);
            }
        }


        private static void LoadLocalizationFiles()
        {
            var cultures = new[]
            {
                "de",      //German
                "en",      //English
                "es",      //Spanish
                "fr",      //French
                "ja",      //Japanese
                "ko",      //Korean
                "pt",      //Brazilian Portuguese
                "ru",      //Russian
                "zh-Hans", //Simplified Chinese
                "zh-Hant"  //Traditional Chinese
            };

            foreach (var culture in cultures)
            {
                // Each culture gets a subfolder named by its code, holding one resource assembly.
                var cultureDir = Path.Combine(_dirName, culture);
                Directory.CreateDirectory(cultureDir);

                CopyFromResourceToDisk(
                    _namespace + "." + culture + "-Intel-SA-00086-console-DLL.resources.dll",
                    Path.Combine(cultureDir, "Intel-SA-00086-console-DLL.resources.dll"));
            }
        }

        private static bool Is64Bit()
        {
            // Pointer size reflects the running process, so a 32-bit process on a 64-bit system
            // uses the x86 list.
            return IntPtr.Size == 8;
        }

        private static void CopyFromResourceToDisk(string resourceName, string fullPath)
        {
            using (Stream resFilestream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // CreateNew throws IOException if the file already exists, instead of overwriting
                // it.
                using (var fileStream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    resFilestream.Seek(0, SeekOrigin.Begin);
                    resFilestream.CopyTo(fileStream);
                    fileStream.Flush();
                }
            }
        }

        private static void LoadNativeFile(string filename)
        {
            var fullPath = Path.Combine(_dirName, filename);
            CopyFromResourceToDisk(_namespace + "." + filename, fullPath);
        }

        public static bool FolderAdminsAccessOnly(string dirPath)
        {
            var dirInfo = new DirectoryInfo(dirPath);
            // Both explicit and inherited rules are read. All returns true when there are no rules
            // at all.
            return dirInfo.GetAccessControl(AccessControlSections.All)
                      .GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<AuthorizationRule>()
                      .All(rule => ((SecurityIdentifier)rule.IdentityReference).IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }

        public static void Extract(string directoryName, bool localization)
        {
            _dirName = directoryName;
            var acl = new DirectorySecurity();

            // Full control for the built-in administrators group, inherited by subfolders and
            // files.
            var rule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );

            acl.AddAccessRule(rule);
            // Protected, so the parent folder's inheritable rules are not merged in.
            acl.SetAccessRuleProtection(true, false);

            // The ACL is applied at creation, so the folder never exists with the parent's rules.
            Directory.CreateDirectory(_dirName, acl);
            if (localization)
            {
                LoadLocalizationFiles();
            }

            var dllFiles = Is64Bit() ? X64 : X86;
            foreach (var dllFile in dllFiles)
            {
                LoadNativeFile(dllFile);
            }
        }

        public static int Run(string argsStr, bool redirectOutput)
        {
            var toolName = Assembly.GetEntryAssembly().GetName().Name + ".exe";
            var toolLocation = Path.Combine(_dirName, toolName);
            // Copying without overwrite throws IOException if the target exists. The first stage
            // catches that exception.
            File.Copy(Assembly.GetEntryAssembly().Location, toolLocation);

            // The folder path is quoted so spaces in the temporary path survive. The child
            // compares it with its own location.
            argsStr += String.Format(" --directory \"{0}\"", _dirName);
            var process = new Process
            {
                StartInfo =
                {
                    FileName = toolLocation,
                    Arguments = argsStr,
                    WorkingDirectory = _dirName,
                    UseShellExecute = false,
                    RedirectStandardOutput = redirectOutput
                }
            };

            using (process)
            {
                process.Start();
                // With redirection, all child output is read to the end before the wait of up to
                // 10 seconds, and then echoed here. Without redirection, Run returns 0 without
                // waiting.
                if (redirectOutput)
                {
                    Console.Write(process.StandardOutput.ReadToEnd());
                    process.WaitForExit(10000);
                    return process.ExitCode;
                }
                return 0;
            }
        }
        

        /// <summary>
        /// Must precede Extract and any resource lookup, because both build resource names from
        /// _namespace.
        /// </summary>
        public static void Init(String nsName, AppDomain currentDomain)
        {
            _namespace = nsName;
            currentDomain.AssemblyResolve += AssemblyResolveEventHandler;
        }
    }
}
