using System;

namespace synchronizer.Context
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// The "no date yet" value stored in date columns; it stays inside the range of the
        /// database's datetime type also after conversion to UTC.
        /// </summary>
        public static DateTime GetSqlCompactDefault()
        {
            return new DateTime(1900, 1, 1);
        }
    }
}
