/*
 * Declares console-style Write and WriteLine overloads for a disposable log sink, taking either
 * objects or format strings with arguments.
 */
using System;

namespace MVIR
{
    public interface ILogWriter : IDisposable
    {
        void Write(object arg);

        void Write(string format, params object[] args);

        void WriteLine();

        void WriteLine(object arg);

        void WriteLine(string format, params object[] args);
    }
}
