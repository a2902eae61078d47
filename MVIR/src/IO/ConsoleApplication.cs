using CommandLine;
using CommandLine.Text;
using System;

namespace MVIR.IO
{
    /// <summary>
    /// Base for command-line tools. It parses TOption, runs it, and on Dispose drops the log
    /// writers it added.
    /// </summary>
    public abstract class ConsoleApplication<TOption> : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, so writers registered before that stay registered
        /// after Dispose.
        /// </summary>
        private readonly int firstWriter = Log.Writers.Count;

        public string Title { get; protected set; }

        public string Author { get; protected set; }

        /// <summary>
        /// Parses the arguments into an option and runs it; prints the help text and returns 1 when they don't parse.
        /// </summary>
        public int Start(string[] args)
        {
            // A null HelpWriter stops the parser from printing its own help, so only the text
            // built below is shown.
            using (Parser parser = new Parser(settings => settings.HelpWriter = null))
            {
                ParserResult<TOption> result = parser.ParseArguments<TOption>(args);
                return result.MapResult(
                    option => Run(option),
                    errors =>
                    {
                        Console.WriteLine(HelpText.AutoBuild(result, help =>
                        {
                            help.Heading = Title;
                            help.Copyright = Author;
                            return help;
                        }));
                        return 1;
                    });
            }
        }

        protected abstract int Run(TOption option);

        /// <summary>
        /// Releases the log writers registered while the application ran.
        /// </summary>
        public void Dispose()
        {
            // This is the same lock Log takes, so no line is written while writers are being
            // removed.
            lock (Log.Writers)
            {
                // Going from the end down means RemoveAt never shifts an index still to be
                // visited.
                for (int i = Log.Writers.Count - 1; i >= firstWriter; i--)
                {
                    Log.Writers[i].Dispose();
                    Log.Writers.RemoveAt(i);
                }
            }
        }
    }
}
