using System;
using System.IO;
using System.Text;
using TrackIt.Core.BOM.SystemLog;

namespace TrackIt.Core.SystemLog
{
    /// <summary>
    /// Writes entries to the system log, a text file in the application's folder: a line with
    /// the time, context, event type and the label text filled from its values, then the details
    /// text and a blank line.
    /// </summary>
    public static class SystemLogHelper
    {
        public const string LogFileName = "SystemLog.txt";
        private static readonly object _lock = new object();

        public static void Create(Context context, EventType eventType, int labelId)
        {
            Write(context, eventType, FillLabel(labelId, null), null);
        }

        /// <summary>
        /// Both the label and the details label are filled from the same values.
        /// </summary>
        public static void Create(Context context, EventType eventType, int labelId, int detailsLabelId, params string[] values)
        {
            Write(context, eventType, FillLabel(labelId, values), FillLabel(detailsLabelId, values));
        }

        public static void Create(Context context, EventType eventType, int labelId, int detailsLabelId, string[] labelValues, params string[] detailsValues)
        {
            Write(context, eventType, FillLabel(labelId, labelValues), FillLabel(detailsLabelId, detailsValues));
        }

        public static void Create(Context context, EventType eventType, int labelId, string[] labelValues, string details)
        {
            Write(context, eventType, FillLabel(labelId, labelValues), details);
        }

        private static string FillLabel(int labelId, string[] values)
        {
            string label = Localization.Localization.GetDefaultLocalizer().GetLabelLocalized(labelId) ?? string.Format("[{0}]", labelId);
            return values == null || values.Length == 0 ? label : string.Format(label, values);
        }

        private static void Write(Context context, EventType eventType, string text, string details)
        {
            var entry = new StringBuilder();
            entry.AppendFormat("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}", DateTime.Now, context, eventType, text).AppendLine();
            if (!string.IsNullOrEmpty(details))
            {
                entry.AppendLine(details.TrimEnd());
            }
            entry.AppendLine();

            lock (_lock)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, LogFileName), entry.ToString());
            }
        }
    }
}
