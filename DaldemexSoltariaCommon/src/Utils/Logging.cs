using System;

namespace Daldemex.SoltaRia.Utils
{
    /// <summary>
    /// Log used by all parts: one line per call with time and level, written through
    /// System.Diagnostics.Trace, so the host decides where it goes by its trace listeners.
    /// </summary>
    public static class Logging
    {
        public static void Trace(string message) => Write("TRACE", message);

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Warn(Exception exception, string message) => Write("WARN", message + " " + exception);

        public static void Error(string message) => Write("ERROR", message);

        public static void Error(Exception exception, string message) => Write("ERROR", message + " " + exception);

        private static void Write(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message));
        }
    }
}
