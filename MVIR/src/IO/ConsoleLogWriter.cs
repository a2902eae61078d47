/*
 * Console implementation of ILogWriter; it passes each call straight to the matching
 * System.Console method.
 */
using System;

namespace MVIR.IO
{
    public class ConsoleLogWriter : ILogWriter
    {
        public void Write(object arg)
        {
            Console.Write(arg);
        }

        public void Write(string format, params object[] args)
        {
            Console.Write(format, args);
        }

        public void WriteLine()
        {
            Console.WriteLine();
        }

        public void WriteLine(object arg)
        {
            Console.WriteLine(arg);
        }

        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        /// <summary>
        /// Nothing to release, so ConsoleApplication.Dispose can dispose it like any other
        /// registered writer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
