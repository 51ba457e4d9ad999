using System;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// Kinds of stored date and time values.
    /// </summary>
    public enum DateTimeType
    {
        DirectoryImporterUpdatedTime
    }

    public static class DateTimeHelper
    {
        /// <summary>
        /// Gives the value in the form kept for the given kind: directory importer times are kept
        /// in UTC, or in local time when toLocalTime is set, to whole seconds.
        /// </summary>
        public static DateTime Get(DateTime value, DateTimeType type, bool toLocalTime)
        {
            DateTime converted = toLocalTime ? value.ToLocalTime() : value.ToUniversalTime();
            return converted.AddTicks(-(converted.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
