using System;

namespace Dalvato.Go.Trace
{
    /// <summary>
    /// Writes one line per call to the console: time, level, the sender's type name when given, the
    /// message, and the exception when given.
    /// </summary>
    public static class Tracer
    {
        public static void Trace(TraceLevel level, string message)
        {
            Write(level, null, message, null);
        }

        public static void Trace(TraceLevel level, string message, Exception exception)
        {
            Write(level, null, message, exception);
        }

        public static void Trace(TraceLevel level, object sender, string message)
        {
            Write(level, sender, message, null);
        }

        public static void TraceException(object sender, string method, string message = null, Exception exc = null)
        {
            Write(TraceLevel.Error, sender, method + (message == null ? "" : " " + message), exc);
        }

        private static void Write(TraceLevel level, object sender, string message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] "
                       + (sender == null ? "" : sender.GetType().Name + ": ")
                       + message
                       + (exception == null ? "" : " " + exception);

            Console.WriteLine(line);
        }
    }
}
