/*
 * Holds the switches that the CommandLine library fills from the arguments, plus the parse result
 * that Program stores so the usage text can report the parse errors. Program checks the delay
 * range itself and forwards the other switches to the relaunched copy.
 */
using CommandLine;

namespace DiscoveryTool.CLI
{
    class Options
    {
        [Option('n', "noregistry", HelpText = "Prevent writing to registry. By default data is saved to registry.")]
        public bool DontWriteRegistry { get; set; }

        [Option('c', "noconsole", HelpText = "Prevent output to console.")]
        public bool Noconsole { get; set; }

        [Option('f', "writefile", HelpText = "Specify if the output should be written to an xml file.")]
        public bool WriteFile { get; set; }

        /// <summary>
        /// An omitted -d leaves 0. Program skips the wait for 0 and rejects values below 0 or above
        /// 600.
        /// </summary>
        [Option('d', "delay", HelpText = "Optional delay in seconds before system is analyzed. Default is 8 secs. Valid range [0..600] secs.")]
        public int DelayInSecs { get; set; }

        [Option('p', "filepath", HelpText = "Optional directory where to save the xml output file, must be used with -f option. Default is current directory.")]
        public string FilePath { get; set; } = @".\";

        /// <summary>
        /// Null means the first, unextracted run. FileExtractor.Run appends --directory with the
        /// extraction folder when it starts the second run.
        /// </summary>
        [Option("directory", HelpText = "")]
        public string Directory { get; set; }

        /// <summary>
        /// The parse that the usage text reports on. Program sets it.
        /// </summary>
        public ParserResult<Options> ParserResult { get; set; }

        public string GetUsage()
        {
            // ParserResult must be set before this is called. The error handler adds the parse
            // errors to the generated help text.
            return CommandLine.Text.HelpText.AutoBuild(ParserResult, current => CommandLine.Text.HelpText.DefaultParsingErrorsHandler(ParserResult, current), example => example);
        }
    }
}
