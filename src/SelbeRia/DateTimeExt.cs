using System;
using System.Globalization;

namespace SelbeRia
{
    public static class DateTimeExt
    {
        /// <summary>
        /// ISO 8601 text of a UTC time, as the agent stores and sends times.
        /// </summary>
        public static string ToJSONTime(DateTime utcTime)
        {
            return utcTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
