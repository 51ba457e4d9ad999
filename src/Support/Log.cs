/*
 * Writes diagnostic messages at three levels to standard error, one line each, stamped with the
 * local time and the level.
 */
using System;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// The diagnostic log: one line an entry on standard error, with time, level, the formatted
    /// message and, where given, the exception.
    /// </summary>
    public static class Log
    {
        public static void Info(string format, params object[] args)
        {
            Write("INFO", null, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", null, format, args);
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            Write("WARN", exception, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", null, format, args);
        }

        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", exception, format, args);
        }

        private static void Write(string level, Exception exception, string format, object[] args)
        {
            // Without arguments the format is written unchanged, so braces in a plain message need
            // no escaping. With arguments, string.Format fills the placeholders and throws on a
            // malformed format.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            if (exception != null)
            {
                // Only the exception's type name and message are appended, not its stack or its
                // inner exceptions.
                message += ": " + exception.GetType().Name + ": " + exception.Message;
            }
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message);
        }
    }
}
