using System;

namespace Garranix.Classes
{
    public enum LogType
    {
        Warning,
        Error
    }

    public static class TheLog
    {
        // Number of open console logs, see TORLADORLog.InitLog.
        internal static int nConsoleLogs;

        public static void WriteLine()
        {
            WriteLine("");
        }

        /// <summary>
        /// With no arguments, or a null array, the text is written as it is; otherwise as
        /// string.Format writes it.
        /// </summary>
        public static void WriteLine(string text, params object[] args)
        {
            if (nConsoleLogs > 0)
                Console.WriteLine(args == null || args.Length == 0 ? text : string.Format(text, args));
        }

        public static void WriteLine(LogType type, string text, params object[] args)
        {
            WriteLine(type + ": " + (args == null || args.Length == 0 ? text : string.Format(text, args)));
        }
    }

    public static class TORLADORLog
    {
        /// <summary>
        /// With bConsole, TheLog's lines go to the console until the returned object is disposed;
        /// otherwise null is returned.
        /// </summary>
        public static object InitLog(bool bConsole)
        {
            if (!bConsole) return null;
            TheLog.nConsoleLogs++;
            return new ConsoleLog();
        }

        private class ConsoleLog : IDisposable
        {
            private bool _bDisposed;

            public void Dispose()
            {
                if (_bDisposed) return;
                _bDisposed = true;
                TheLog.nConsoleLogs--;
            }
        }
    }
}
