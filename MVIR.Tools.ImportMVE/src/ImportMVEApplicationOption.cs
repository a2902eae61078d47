/*
 * Command-line options parsed by the CommandLine library; both the input MVE folder (-i) and the
 * output folder (-o) are required.
 */
using CommandLine;

namespace MVIR.Tools.ImportMVE
{
    class ImportMVEApplicationOption
    {
        [Option('i', "input", Required = true, HelpText = "Input source path.")]
        public string InputPath
        {
            get;
            set;
        }

        [Option('o', "output", Required = true, HelpText = "Output result path.")]
        public string OutputPath
        {
            get;
            set;
        }
    }
}
