/*
 * Sends every line to all registered writers while holding a lock on the writer list, the same
 * lock ConsoleApplication.Dispose takes when it removes writers.
 */
using System.Collections.Generic;

namespace MVIR.IO
{
    public static class Log
    {
        internal static readonly List<ILogWriter> Writers = new List<ILogWriter>();

        public static void RegisterWriter(ILogWriter writer)
        {
            lock (Writers)
            {
                Writers.Add(writer);
            }
        }

        public static void WriteLine(string value)
        {
            lock (Writers)
            {
                foreach (ILogWriter writer in Writers)
                {
                    // The cast picks WriteLine(object), so braces in value are written as is
                    // rather than read as format placeholders.
                    writer.WriteLine((object)value);
                }
            }
        }

        public static void WriteLine(string format, params object[] args)
        {
            lock (Writers)
            {
                foreach (ILogWriter writer in Writers)
                {
                    writer.WriteLine(format, args);
                }
            }
        }
    }
}
