using System;
using System.Data.SqlTypes;

namespace synchronizer.Helpers
{
    public static class DateTimeHelpers
    {
        /// <summary>
        /// The smallest date the databases store (1753-01-01); it is also the "not set" default of
        /// stored dates.
        /// </summary>
        private static readonly DateTime SqlMinimum = SqlDateTime.MinValue.Value;

        /// <summary>
        /// Raises a date below the smallest storable date to that date, keeping the date's Kind.
        /// </summary>
        public static DateTime CeilToSqlMinimum(this DateTime dateTime)
        {
            return dateTime < SqlMinimum ? DateTime.SpecifyKind(SqlMinimum, dateTime.Kind) : dateTime;
        }

        /// <summary>
        /// The date in the given format, or an empty string when the date is not set (not later
        /// than a day after the smallest storable date, which covers the default shown in local
        /// time).
        /// </summary>
        public static string GetDateAsString(this DateTime dateTime, string format)
        {
            return dateTime <= SqlMinimum.AddDays(1) ? string.Empty : dateTime.ToString(format);
        }
    }
}
