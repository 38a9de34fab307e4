using System;

namespace Garranix.Classes
{
    /// <summary>
    /// Runs a call and logs its exception as an error instead of throwing it.
    /// </summary>
    public static class ExceptionHander
    {
        public static void Catch(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "{0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns onError when the call throws.
        /// </summary>
        public static T Catch<T>(Func<T> call, T onError = default(T))
        {
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Error, "{0}", ex.Message);
                return onError;
            }
        }
    }
}
