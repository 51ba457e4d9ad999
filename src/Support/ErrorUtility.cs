using System;
using System.Text;

namespace TrackIt.Framework.ErrorHandling
{
    public static class ErrorUtility
    {
        /// <summary>
        /// A readable report of an exception: type, message and stack of it and of each inner
        /// exception in turn.
        /// </summary>
        public static string GetExceptionReport(Exception exception)
        {
            var report = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current != exception)
                {
                    report.AppendLine("Inner exception:");
                }
                report.AppendLine(current.GetType().FullName + ": " + current.Message);
                if (current.StackTrace != null)
                {
                    report.AppendLine(current.StackTrace);
                }
            }
            return report.ToString();
        }
    }
}
