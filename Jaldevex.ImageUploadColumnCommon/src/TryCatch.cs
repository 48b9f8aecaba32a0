using System;
using System.Diagnostics;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Runs code and swallows its exceptions.
    /// </summary>
    public static class TryCatch
    {
        public delegate void RunCode();

        /// <summary>
        /// Runs the code; an exception is written to the trace and swallowed.
        /// </summary>
        public static void Run(RunCode code)
        {
            Run(code, ex => Trace.WriteLine(ex.ToString(), typeof(TryCatch).FullName));
        }

        /// <summary>
        /// Runs the code and passes any exception to onException.
        /// </summary>
        public static void Run(RunCode code, Action<Exception> onException)
        {
            try
            {
                code();
            }
            catch (Exception ex)
            {
                onException(ex);
            }
        }

        /// <summary>
        /// Runs the code and silently swallows any exception.
        /// </summary>
        public static void RunWithoutException(RunCode code)
        {
            try
            {
                code();
            }
            catch
            {
            }
        }
    }
}
