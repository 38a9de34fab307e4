using System;
using System.Threading;

namespace Garranix.Classes
{
    public static class Retry
    {
        private const int Tries = 3;
        private const int PauseMs = 200;

        /// <summary>
        /// Calls again while the call returns false or throws. Returns the last result, or throws
        /// the last exception.
        /// </summary>
        public static bool OnResultOrEx(Func<bool> call)
        {
            for (int nTry = 1; ; nTry++)
            {
                try
                {
                    var bResult = call();
                    if (bResult || nTry >= Tries) return bResult;
                }
                catch (Exception)
                {
                    if (nTry >= Tries) throw;
                }
                Thread.Sleep(PauseMs);
            }
        }

        /// <summary>
        /// Calls again only after an exception, and throws the last one.
        /// </summary>
        public static T OnEx<T>(int nTries, Func<T> call)
        {
            for (int nTry = 1; ; nTry++)
            {
                try
                {
                    return call();
                }
                catch (Exception)
                {
                    if (nTry >= nTries) throw;
                }
                Thread.Sleep(PauseMs);
            }
        }
    }
}
