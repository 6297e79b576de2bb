using System;
using System.Globalization;

namespace Tulpep.Boardgent.Utils
{
    /// <summary>
    /// Converts between the local "yyyy-MM-dd HH:mm:ss" text kept in the registry and the settings,
    /// DateTime, and the Unix seconds that the directory holds.
    /// </summary>
    public static class DateTimeHelper
    {
        private static readonly DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Reads local time text in the Constants.FormatDatetime form, in the current culture as its
        /// writers format it; other text throws.
        /// </summary>
        public static DateTime StringtoDateTime(string date)
        {
            return DateTime.ParseExact(date, Constants.FormatDatetime, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal);
        }

        /// <summary>
        /// Local time text to Unix seconds; the inverse of UnixtoString. A number is already Unix
        /// seconds, as read from the directory, and is returned as it is. No text, an expiry never
        /// set, is the epoch.
        /// </summary>
        public static double StringtoUnix(string date)
        {
            if (string.IsNullOrEmpty(date))
            {
                return 0;
            }
            if (double.TryParse(date, NumberStyles.Float, CultureInfo.InvariantCulture, out var unixTime))
            {
                return unixTime;
            }
            return (StringtoDateTime(date).ToUniversalTime() - _unixEpoch).TotalSeconds;
        }

        /// <summary>
        /// Unix seconds to local time text; the inverse of StringtoUnix.
        /// </summary>
        public static string UnixtoString(double unixTime)
        {
            return _unixEpoch.AddSeconds(unixTime).ToLocalTime().ToString(Constants.FormatDatetime, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Compares the registry's local time text with the date: below 0 when the registry date is
        /// earlier, 0 when equal, above 0 when later.
        /// </summary>
        public static int CompareRegistryDateAndDateTime(string registryDate, DateTime date)
        {
            return StringtoDateTime(registryDate).CompareTo(date);
        }
    }
}
