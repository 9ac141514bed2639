using System;
using System.Globalization;

namespace synchronizer.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Round-trip form with all seven fraction digits and the Kind, e.g.
        /// "2020-01-02T03:04:05.1234567Z", so that dates differing by ticks can be told apart.
        /// </summary>
        public static string ToFullPrecisionString(this DateTime dateTime)
        {
            return dateTime.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
