/*
 * Runs the built command-line program as a child process and checks its exit codes, its output,
 * the files it unpacks and the refusal of unsigned helper files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DiscoveryTool.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Starts the program as a user does, with tempPath as its temp folder.
        /// </summary>
        static (int ExitCode, string Output, string Error) Start(string arguments, string tempPath = null)
        {
            var info = new ProcessStartInfo(Path.Combine(Machine.TestDir, "DiscoveryTool.CLI.exe"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // On Unix-like hosts Path.GetTempPath reads TMPDIR, so this sets the folder the child
            // unpacks into.
            info.EnvironmentVariables["TMPDIR"] = tempPath ?? Path.GetTempPath();
            using (var process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is read here, so
                // a child that fills the error pipe cannot block while this side waits on output.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        [Theory]
        [InlineData("-d 700", "Invalid delay value supplied: 700secs.")]
        [InlineData("--bogus", "Option 'bogus' is unknown.")]
        public void BadOptionOrDelayPrintsTheUsageAndExits11(string arguments, string message)
        {
            var run = Start(arguments);

            Assert.Equal(11, run.ExitCode);
            // The message may come on either stream, so both are searched.
            Assert.Contains(message, run.Output + run.Error);
            Assert.Contains("-p, --filepath", run.Output + run.Error);
        }

        [Fact]
        public void PlainStartUnpacksIntoAFreshTempFolderAndReturnsTheCopysExitCode()
        {
            // A fresh empty folder lets Single find just the one folder the copy created.
            var tempPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName + "/";

            var run = Start("", tempPath);

            var extracted = Directory.GetDirectories(tempPath).Single();
            // Ordinal order puts capitals first, so ISHLib.dll comes before Idrvdll.dll ('S'
            // before 'd').
            Assert.Equal(new[] { "DiscoveryTool.CLI.exe", "HeciWrapper64.dll", "ISHLib.dll", "Idrvdll.dll", "MEInfoWin.exe", "Pmxdll.dll", "SPSDiscovery_x64.dll" },
                Directory.GetFiles(extracted).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // The copy parsed its options and passed the folder check with the assemblies it
            // loaded from its resources, then stopped at the ACL check that Mono does not support.
            Assert.Contains("at DiscoveryTool.FileExtractor.FolderAdminsAccessOnly", run.Error);
            Assert.Equal(1, run.ExitCode);
            Directory.Delete(tempPath, true);
        }

        [Fact]
        public void CopyOutsideItsFolderExits11AndUnsignedHelperFilesAreRefused()
        {
            var run = Start("--directory " + Path.GetTempPath());

            Assert.Equal(11, run.ExitCode);
            // An empty result means the copy exits without printing anything, usage included.
            Assert.Equal("", run.Output + run.Error);
            // The refused file's name is the exception's message.
            var refused = Assert.Throws<FileExtractor.CertSignException>(() => FileExtractor.Authenticate());
            Assert.Equal("HeciWrapper64.dll", refused.Message);
        }
    }
}
